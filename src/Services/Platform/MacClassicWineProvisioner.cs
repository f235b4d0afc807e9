/*
 * Makes the per-user Wine ready for the 1.12 client and reports failures as a RuntimeReadiness
 * message, while cancellation surfaces as an exception. EnsureForExeAsync first refuses a game
 * folder whose client needs AVX2 that the CPU lacks, then hands over to EnsureAsync. EnsureAsync
 * returns at once when an executable wine already resolves. Otherwise it reuses or downloads the
 * archive in the cache dir and checks its sha256, unpacks it with tar into a staging folder and
 * clears the quarantine attribute. It then swaps the staged bundle into the install folder and
 * proves the result by resolving wine again and running it with --version.
 */
using WowLauncher.Localization;
using WowLauncher.Models;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Fetches the Wine the 1.12 client is started with on macOS: one copy per user in
/// IAppPaths.ShareDir, downloaded to the cache dir, checked against its sha256 and unpacked with tar.
/// </summary>
public sealed class MacClassicWineProvisioner : IGameRuntimeProvisioner
{
    private readonly IDownloadService _download;
    private readonly IAppPaths _paths;
    private readonly Serilog.ILogger _log;
    private readonly string _url;
    private readonly string _sha256;
    private readonly Func<string, IReadOnlyList<string>, CancellationToken, Task<int>> _run;
    private readonly Func<string, string?> _resolveWine;
    private readonly Func<bool> _avx2;

    public MacClassicWineProvisioner(IDownloadService download, IAppPaths paths, Serilog.ILogger log)
        : this(download, paths, log, MacClassicWine.DefaultUrl, MacClassicWine.DefaultSha256, null, null) { }

    /// <summary>Test seam for every collaborator.</summary>
    internal MacClassicWineProvisioner(IDownloadService download, IAppPaths paths, Serilog.ILogger log,
        string url, string sha256, Func<string, IReadOnlyList<string>, CancellationToken, Task<int>>? run,
        Func<string, string?>? resolveWine, Func<bool>? avx2 = null)
    {
        _download = download;
        _paths = paths;
        _log = log;
        _url = url;
        _sha256 = sha256;
        // Each collaborator left null falls back to the real one: the shared process runner, which
        // returns an exit code, then MacClassicWine.Resolve and the hardware AVX2 fact.
        _run = run ?? MacGptkProvisioner.RunProcessAsync;
        _resolveWine = resolveWine ?? MacClassicWine.Resolve;
        _avx2 = avx2 ?? (() => HardwareFacts.Avx2Supported);
    }

    /// <summary>Refuses before any download when this CPU has no AVX2 and the game folder would
    /// start the client with wow_turbo.dll.</summary>
    public Task<RuntimeReadiness> EnsureForExeAsync(
        string exePath, IProgress<DownloadProgress>? progress = null, IProgress<string>? step = null, CancellationToken ct = default)
    {
        // A path with no directory part, such as a bare root, gives a null directory, and
        // Avx2Refusal then returns null, so the fetch goes ahead.
        var refusal = MacClassicWine.Avx2Refusal(Path.GetDirectoryName(exePath), _avx2);
        if (refusal != null)
        {
            _log.Error("Not fetching the Classic Wine: no AVX2 on this CPU and {Dir} injects {Module}",
                Path.GetDirectoryName(exePath), MacClassicWine.TurboModule);
            return Task.FromResult(RuntimeReadiness.Failed(refusal));
        }
        // EnsureAsync does no AVX2 check of its own, so only callers that come through here get
        // the refusal.
        return EnsureAsync(progress, step, ct);
    }

    /// <summary>Whether the client version, found by its exe name, starts on this runtime.</summary>
    public bool NeedsRuntime(string clientExeName) => !ClientVersion.ExeNameNeedsModernRuntime(clientExeName);

    public async Task<RuntimeReadiness> EnsureAsync(
        IProgress<DownloadProgress>? progress = null, IProgress<string>? step = null, CancellationToken ct = default)
    {
        var shareDir = _paths.ShareDir;
        // Resolve only returns a path for a file that exists and is executable, so a wine present
        // without exec bits is fetched and installed again.
        if (_resolveWine(shareDir) is { } existing)
        {
            _log.Debug("Classic Wine already present at {Path}", existing);
            return RuntimeReadiness.Ready;
        }

        _log.Information("Classic Wine not found; fetching {Url}", _url);
        step?.Report(Loc.T("RuntimeClassic_Downloading"));
        var archive = Path.Combine(_paths.CacheDir, MacClassicWine.ArchiveName);
        try
        {
            Directory.CreateDirectory(_paths.CacheDir);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not create cache dir {Dir}", _paths.CacheDir);
            return RuntimeReadiness.Failed(Loc.T("Runtime_Fail_Disk"));
        }
        // An archive already in the cache is reused only when its hash matches, which skips the
        // download on a retry after a failed extract or move.
        var cached = File.Exists(archive) && await _download.VerifyHashAsync(archive, _sha256, ct).ConfigureAwait(false);
        // A cancelled hash check can come back false, so throwing here stops a cancellation from
        // being read as a bad cache and starting a download.
        ct.ThrowIfCancellationRequested();
        if (!cached)
        {
            var downloaded = await _download.DownloadFileAsync(_url, archive, progress, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (!downloaded.Ok)
            {
                _log.Error("Classic Wine download failed: {Failure} {Detail}", downloaded.Failure, downloaded.Detail);
                return RuntimeReadiness.Failed($"{downloaded.UserMessage} {Loc.T("Runtime_Fail_Retry")}");
            }
            // A failed check after a cancellation keeps the archive for the next start.
            if (!await _download.VerifyHashAsync(archive, _sha256, ct).ConfigureAwait(false))
            {
                if (ct.IsCancellationRequested)
                {
                    _log.Information("Classic Wine checksum check cancelled; keeping {Path} for the next start", archive);
                    ct.ThrowIfCancellationRequested();
                }
                // Deleting the mismatched archive makes the next start download it fresh instead
                // of failing the same check again.
                _log.Error("Classic Wine checksum mismatch; deleting {Path}", archive);
                TryDelete(archive);
                return RuntimeReadiness.Failed(Loc.T("Runtime_Fail_Checksum"));
            }
        }

        step?.Report(Loc.T("Runtime_Installing"));
        var installDir = Path.Combine(shareDir, MacClassicWine.InstallDirName);
        var bundle = Path.Combine(installDir, MacClassicWine.BundleName);
        var staging = Path.Combine(shareDir, MacClassicWine.InstallDirName + MacClassicWine.StagingSuffix);
        var stagedBundle = Path.Combine(staging, MacClassicWine.BundleName);
        try
        {
            // A staging folder left over from an interrupted run is cleared first, so old files
            // cannot mix with the new extraction.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);
            Directory.CreateDirectory(installDir);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not prepare {Staging} and {Dir}", staging, installDir);
            return RuntimeReadiness.Failed(Loc.T("Runtime_Fail_Disk"));
        }
        // Extracted away from the install, which stays untouched until the move below.
        var tar = await _run("/usr/bin/tar", ["-xf", archive, "-C", staging], ct).ConfigureAwait(false);
        // Both checks are needed, since tar can exit 0 on an archive that holds no bundle of the
        // expected name.
        if (tar != 0 || !Directory.Exists(stagedBundle))
        {
            _log.Error("tar exited {Code}; bundle present: {Present}", tar, Directory.Exists(stagedBundle));
            TryDeleteDir(staging);
            return RuntimeReadiness.Failed(Loc.T("Runtime_Fail_Extract"));
        }
        // The exit code is logged, not checked.
        var x = await _run("/usr/bin/xattr", ["-drs", "com.apple.quarantine", stagedBundle], ct).ConfigureAwait(false);
        _log.Information("xattr exited {X}", x);
        // This is the last point where a cancellation stops the run before the live bundle is
        // replaced.
        ct.ThrowIfCancellationRequested();
        try
        {
            // Directory.Move throws when the target already exists, so the old bundle has to be
            // removed first.
            if (Directory.Exists(bundle)) Directory.Delete(bundle, recursive: true);
            Directory.Move(stagedBundle, bundle);
            Directory.Delete(staging, recursive: true);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not move the staged Wine {From} to {To}", stagedBundle, bundle);
            return RuntimeReadiness.Failed(Loc.T("Runtime_Fail_Disk"));
        }

        // Resolving again confirms that the moved bundle has an executable wine at the expected
        // path.
        var wine = _resolveWine(shareDir);
        if (wine == null)
        {
            _log.Error("wine still not resolvable under {Dir} after install", installDir);
            return RuntimeReadiness.Failed(Loc.T("Runtime_Fail_Incomplete"));
        }
        // A zero exit from --version shows that the binary actually runs on this Mac. A nonzero
        // exit is reported as blocked rather than missing.
        var probe = await _run(wine, ["--version"], ct).ConfigureAwait(false);
        if (probe != 0)
        {
            _log.Error("Installed wine at {Path} exited {Code} on --version", wine, probe);
            return RuntimeReadiness.Failed(Loc.T("Runtime_Fail_Blocked"));
        }
        _log.Information("Classic Wine installed and answering at {Path}", wine);
        return RuntimeReadiness.Ready;
    }

    /// <summary>
    /// These cleanup helpers are best effort. A failed delete is swallowed so that it does not hide
    /// the failure being reported.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }
    private static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { } }
}
