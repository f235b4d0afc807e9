using Serilog;
using WowLauncher.Services.Platform;

namespace WowLauncher.Services;

/// <summary>
/// The launcher update check: the version in the main manifest against the running one. A newer
/// version is announced with its download page (<see cref="Notice"/>) wherever no swap strategy
/// applies it, and UnsupportedUpdateSwapStrategy is the only one there is.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly string _running;
    private readonly IUpdateSwapStrategy _swap;
    private readonly IUpdateCheckLog _log;

    public UpdateService(string runningVersion, IUpdateSwapStrategy swap, IUpdateCheckLog log)
    {
        _running = runningVersion;
        _swap = swap;
        _log = log;
    }

    /// <summary>The newer version the last check found; null when there was none.</summary>
    public LauncherUpdateNotice? Notice { get; private set; }

    /// <summary>Whether the last check got an answer from the server.</summary>
    public bool Reached { get; private set; }

    /// <summary>Nothing is downloaded here, so nothing can stall.</summary>
    public bool LastDownloadStalled => false;

    public Task<bool> CheckAndApplyAsync(ServerManifest? launcherManifest, UpdateApplyOptions options)
    {
        options.CheckToken.ThrowIfCancellationRequested();
        Reached = launcherManifest is not null;
        if (launcherManifest is null) return Task.FromResult(false);
        _log.RecordReached();
        var offered = launcherManifest.Launcher;
        var newer = Version.TryParse(offered.Version, out var version) && Version.TryParse(_running, out var running) && version > running;
        _log.RecordOffered(newer ? offered.Version : "");
        // No strategy here can swap in a new build, so a newer version is only announced.
        Notice = newer && !_swap.IsSupported ? new LauncherUpdateNotice(offered.Version, offered.DownloadPage) : null;
        if (Notice is not null) Log.Information("Launcher {Version} is available at {Page}", Notice.Version, Notice.DownloadPage);
        return Task.FromResult(false);
    }
}
