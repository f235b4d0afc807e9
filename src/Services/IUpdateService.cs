namespace WowLauncher.Services;

/// <summary>Checks for a newer launcher and applies it where it can.</summary>
public interface IUpdateService
{
    /// <summary>True when an update was applied and the launcher is about to hand over to it.</summary>
    Task<bool> CheckAndApplyAsync(ServerManifest? launcherManifest, UpdateApplyOptions options);

    /// <summary>Whether the last update download stood still or trickled.</summary>
    bool LastDownloadStalled { get; }
}
