/*
 * Defines the progress snapshot reported during a run and the outcome returned when it ends; the
 * static Failed helper builds an Error outcome that carries the route, the message and any
 * findings.
 */
namespace WowLauncher.Services.Patching;

/// <summary>A snapshot reported while verifying or patching.</summary>
public sealed record PatchProgress(
    PatchState State,
    PatchRoute Route,
    string? CurrentFile = null,
    long BytesDownloaded = 0,
    long TotalBytes = 0,
    string? Detail = null,
    double SpeedBytesPerSecond = 0,
    bool CountsFiles = false);

/// <summary>The result of a verify or patch run.</summary>
public sealed class PatchOutcome
{
    public required PatchState State { get; init; }
    public required PatchRoute Route { get; init; }

    /// <summary>Files whose content no longer matches.</summary>
    public List<PatchFinding> Findings { get; init; } = new();

    public int FilesChanged { get; init; }
    public long BytesDownloaded { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Ready and Updated both count as success; Error and every other state do not.
    /// </summary>
    public bool Ok => State is PatchState.Ready or PatchState.Updated;

    /// <summary>
    /// A null findings argument becomes an empty list, so the failed outcome never carries null
    /// Findings.
    /// </summary>
    public static PatchOutcome Failed(PatchRoute route, string message, List<PatchFinding>? findings = null) => new()
    {
        State = PatchState.Error,
        Route = route,
        Findings = findings ?? [],
        ErrorMessage = message
    };
}
