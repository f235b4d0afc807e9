using System;
using System.Threading;
using System.Threading.Tasks;
using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// Hands out only a manifest that passed signature checking, so callers never see an unverified
/// one.
/// </summary>
public interface IManifestSignatureGate
{
    Task<ServerManifest> AcquireVerifiedAsync(CancellationToken ct = default);
}

public interface IProblemReportSender
{
    Task<ProblemReportResult> SendAsync(ProblemReportPayload payload, CancellationToken ct = default);
}

public interface IFolderPickerService
{
    Task<string?> PickFolderAsync(string title, string? startAt = null);
}

public interface IClipboardService
{
    Task<bool> SetTextAsync(string text);
}

public interface IConfigService
{
    LauncherConfig Load();
    void Save(LauncherConfig config);
    /// <summary>
    /// Lets callers tell the user when settings failed to reach disk, since Save itself returns
    /// nothing.
    /// </summary>
    bool LastSaveSucceeded { get; }
}

public interface IClosePreferenceService
{
    CloseAction Load();
    void Save(CloseAction action);
}

public interface IShellWindowController
{
    /// True once a main window has been registered (HideToTray/RestoreFromTray can act on it).
    bool IsConfigured { get; }

    /// Hides the main window from the taskbar/alt-tab but keeps it running (tray-resident).
    void HideToTray();

    /// Shows and activates a previously hidden main window.
    void RestoreFromTray();
}

/// <summary>
/// Keeps an offer for the same target from repeating. Once the running version moves past the
/// target, the attempt no longer counts.
/// </summary>
public interface IUpdateAttemptLedger
{
    /// True when an update to this target was already handed out and the running version has not moved past it.
    bool IsExhausted(System.Version target, System.Version running);

    /// An update offer left the process.
    void RecordAttempt(System.Version target);
}

/// <summary>
/// Reaching the server and what it offered are recorded apart, so a reply with no update still
/// counts as a successful check.
/// </summary>
public interface IUpdateCheckLog
{
    /// A complete check reached the server — the endpoint answered, whatever it offered.
    void RecordReached();

    /// The version the last considered offer named.
    void RecordOffered(string version);

    /// When the endpoint last answered a full check. Null until the first one reaches it.
    System.DateTimeOffset? LastSuccess { get; }

    /// What the last considered offer named. Empty until one is seen.
    string LastOffered { get; }
}

/// <summary>
/// Guards against a staged update that never starts. ExpectVersion is set before exit, and
/// ReportHealthy in the new process clears it; a boot that never reports leaves that version
/// quarantined.
/// </summary>
public interface IUpdateHealth
{
    /// Called right before the process ends for a staged update, naming the build that should
    /// come up afterwards.
    void ExpectVersion(System.Version target);

    /// Called once per process after the update offer is settled. Clears a pending expectation.
    void ReportHealthy();

    /// The handed-off build never came up healthy; the update offer path declines this exact target.
    bool IsQuarantined(System.Version target);

    /// What a boot could not be confirmed on. Null when the last boot confirmed cleanly.
    System.Version? QuarantinedVersion { get; }
}

public enum LauncherUpdateChannel
{
    Windows,
    Linux,
    MacOs,
    MacOsIntel,
    /// <summary>
    /// The platform has no update channel, so self-update is not offered.
    /// </summary>
    None,
}
