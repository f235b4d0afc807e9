using Serilog;
using WowLauncher.Localization;
using WowLauncher.Models;
using WowLauncher.Services;

namespace WowLauncher.Startup;

/// <summary>
/// The launcher-update part of the start flow. The launcher manifest fetch starts as soon as this
/// value is created and runs under its own deadline, so it is usually done by the time
/// <see cref="ApplyAsync"/> awaits it.
///
/// Timeout handling: a budget overrun draws no failure line and the next check offers the update
/// again. A cancelled flow draws nothing at all.
/// </summary>
public sealed class ShellSelfUpdate : IDisposable
{
    private readonly CancellationTokenSource _fetch;
    private readonly TimeSpan _checkTimeout;

    /// <summary>
    /// <paramref name="lifetime"/> is the parent the fetch's scope is linked to; callers without one
    /// pass <see cref="CancellationToken.None"/>.
    /// </summary>
    public ShellSelfUpdate(IManifestService manifest, CancellationToken lifetime, TimeSpan? checkTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        _checkTimeout = checkTimeout ?? LauncherInitSteps.NetworkBudget;
        // The fetch starts here rather than in ApplyAsync, so its deadline runs from construction
        // and overlaps whatever startup work comes before the await.
        _fetch = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _fetch.CancelAfter(_checkTimeout);
        ManifestFetch = FetchQuietlyAsync(manifest, _fetch.Token);
    }

    /// <summary>
    /// The launcher manifest fetch; its result is <c>null</c> when the fetch overran its deadline or
    /// the flow was cancelled before it landed.
    /// </summary>
    public Task<ServerManifest?> ManifestFetch { get; }

    /// <summary>
    /// Awaits the manifest fetch and then checks for and applies a launcher update under the caller's
    /// token and this value's deadline, reporting progress through <paramref name="banner"/>.
    /// </summary>
    /// <returns>
    /// <c>Started</c> is <c>true</c> when the launcher was updated; the accompanying manifest is the
    /// launcher manifest that was fetched. <c>Started</c> is <c>false</c> otherwise (no update, a
    /// cancelled flow, a timeout, or a stalled download).
    /// </returns>
    /// <remarks>
    /// Both awaits return to the captured context, so the banner callback runs there.
    /// </remarks>
    public async Task<(bool Started, ServerManifest? LauncherManifest)> ApplyAsync(
        IUpdateService update,
        Action<string> banner,
        CancellationToken lifetime,
        ILogger log,
        TransferLimits? limits = null,
        // null uses a progress sink that reports the download in the banner.
        IProgress<DownloadProgress>? progressOverride = null)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(banner);
        ArgumentNullException.ThrowIfNull(log);

        // An overrun of the fetch's own deadline is logged; a cancelled flow is not.
        var launcherManifest = await ManifestFetch.ConfigureAwait(true);
        // A null result with the fetch scope cancelled while the flow is still live means the
        // deadline fired, so only that case logs.
        if (launcherManifest is null && _fetch.IsCancellationRequested && !lifetime.IsCancellationRequested)
        {
            log.Warning("Launcher update check: the launcher manifest did not arrive within {Seconds} s; next check later",
                _checkTimeout.TotalSeconds);
        }

        // The apply step gets a fresh full budget of its own instead of whatever time the fetch
        // left over.
        using var check = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        check.CancelAfter(_checkTimeout);
        // Set by the version callback below; progress reports that arrive before it show an empty
        // version.
        var version = "";
        // Progress<T> captures the synchronization context current here, so banner updates are
        // posted back to it.
        var download = progressOverride
            ?? new Progress<DownloadProgress>(p =>
            {
                // Reports without a known total are dropped. Sizes show as whole MiB: 52428800 of
                // 157286400 bytes reads 50 of 150.
                if (p.TotalBytes > 0)
                {
                    banner(Loc.F("Init_Status_UpdateDownloading", version, $"{p.BytesDownloaded / 1048576.0:F0}", $"{p.TotalBytes / 1048576.0:F0}"));
                }
            });
        var options = new UpdateApplyOptions(check.Token, lifetime, limits ?? LauncherInitSteps.UpdateLimits, download, v =>
        {
            version = v;
            banner(Loc.F("Init_Status_UpdateDownloading", v, "0", "?"));
        });
        try
        {
            if (await update.CheckAndApplyAsync(launcherManifest, options).ConfigureAwait(true))
            {
                return (true, launcherManifest);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown ends the flow silently and leaves the banner as it is; any other
            // cancellation here is this check's own deadline.
            if (lifetime.IsCancellationRequested)
            {
                return (false, launcherManifest);
            }
            log.Warning("Launcher update check: no answer within {Seconds} s; next check later", _checkTimeout.TotalSeconds);
            banner(""); // never leave "Downloading…"
            return (false, launcherManifest);
        }
        if (update.LastDownloadStalled)
        {
            // A stalled download gets its own banner line rather than a generic failure.
            log.Warning("Launcher update {Version}: the download stood still or trickled; the part is kept for the next start", version);
            banner(Loc.F("Play_LauncherUpdateStalled", version));
        }
        else
        {
            banner("");
        }
        return (false, launcherManifest);
    }

    /// <summary>Releases the fetch's linked cancellation source.</summary>
    public void Dispose() => _fetch.Dispose();

    /// <summary>
    /// Turns cancellation into null so awaiting ManifestFetch never throws
    /// OperationCanceledException; other failures still propagate.
    /// </summary>
    private static async Task<ServerManifest?> FetchQuietlyAsync(IManifestService manifest, CancellationToken ct)
    {
        try
        {
            return await manifest.FetchLauncherManifestAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}
