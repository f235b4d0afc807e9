namespace WowLauncher.Services.Patching;

/// <summary>
/// The launcher's record of what it has verified and applied.
/// </summary>
public sealed class ClientPatchState
{
    /// <summary>The payload hash recorded after the hash scan.</summary>
    public string? FilesSha256 { get; set; }

    /// <summary>When the payload was last verified.</summary>
    public DateTimeOffset VerifiedAt { get; set; }

    /// <summary>Installed client build.</summary>
    public int Build { get; set; }

    /// <summary>The operating system this state was verified with.</summary>
    public string? Os { get; set; }

    public string? HostOs { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null, so a state built without a version still has a
    /// non-null value to compare.
    /// </summary>
    public string Version { get; set; } = "";
}
