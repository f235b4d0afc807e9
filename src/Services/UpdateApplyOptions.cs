namespace WowLauncher.Services;

using WowLauncher.Models;

/// <summary>
/// Caller-supplied wiring for a full update cycle: a token for the check phase, a token for the download phase,
/// optional transfer limits, progress reporting and a callback raised when a download starts.
/// </summary>
public sealed record UpdateApplyOptions(
    CancellationToken CheckToken,
    CancellationToken DownloadToken,
    TransferLimits? Limits = null,
    IProgress<DownloadProgress>? Progress = null,
    Action<string>? DownloadStarting = null);
