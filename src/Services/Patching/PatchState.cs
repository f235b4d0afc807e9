namespace WowLauncher.Services.Patching;

/// <summary>Where a verify or patch run stands, or how it ended.</summary>
public enum PatchState
{
    Verifying,
    Downloading,
    /// <summary>Ended with every file as the manifest has it; nothing had to be fetched.</summary>
    Ready,
    /// <summary>Ended after fetching the files that were missing or differed.</summary>
    Updated,
    Error,
}

/// <summary>Why the client files are being patched.</summary>
public enum PatchRoute
{
    Install,
    Update,
    Repair,
}

/// <summary>A client file that was missing or differed, or could not be fetched.</summary>
public sealed record PatchFinding(string Path, string Problem);
