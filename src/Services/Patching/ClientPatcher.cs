using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Serilog;

namespace WowLauncher.Services.Patching;

/// <summary>
/// Brings a client folder in line with its ClientFileManifest: every file is hashed, and those
/// missing or differing are fetched into <c>&lt;file&gt;.part</c> (resumed with a byte range when
/// one is left from before) and moved into place once their SHA-256 matches.
/// </summary>
public sealed class ClientPatcher : IClientVerifyService
{
    /// <summary>How often progress is reported while bytes arrive.</summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(100);

    private readonly HttpClient _http;

    public ClientPatcher(HttpClient http)
    {
        _http = http;
    }

    public async Task<VerifyReport> VerifyAsync(string installDir, ClientFileManifest manifest, IProgress<VerifyProgress>? progress = null, CancellationToken ct = default)
    {
        var wrong = new List<ManifestFile>();
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            progress?.Report(new VerifyProgress(i, manifest.Files.Count, file.Path));
            if (!await MatchesAsync(Local(installDir, file), file, ct).ConfigureAwait(false)) wrong.Add(file);
        }
        progress?.Report(new VerifyProgress(manifest.Files.Count, manifest.Files.Count, ""));
        return new VerifyReport(manifest.Files.Count, wrong);
    }

    /// <summary>Verifies the folder, then fetches what is missing or differs.</summary>
    public async Task<PatchOutcome> PatchAsync(string installDir, ClientFileManifest manifest, PatchRoute route,
        IProgress<PatchProgress> progress, CancellationToken ct = default)
    {
        var report = await VerifyAsync(installDir, manifest,
            new Relay<VerifyProgress>(p => progress.Report(new PatchProgress(PatchState.Verifying, route, p.CurrentPath, p.Checked, p.Total, CountsFiles: true))),
            ct).ConfigureAwait(false);
        var found = report.Wrong.Select(f => new PatchFinding(f.Path, File.Exists(Local(installDir, f)) ? "differs" : "missing")).ToList();
        if (report.Wrong.Count == 0) return new PatchOutcome { State = PatchState.Ready, Route = route };

        var total = report.Wrong.Sum(f => f.Size);
        long done = 0;
        var clock = Stopwatch.StartNew();
        var lastReport = -ReportEvery;
        var failed = new List<PatchFinding>();
        foreach (var file in report.Wrong)
        {
            var before = done;
            try
            {
                await DownloadAsync(Local(installDir, file), file, received =>
                {
                    done = before + received;
                    if (clock.Elapsed - lastReport < ReportEvery) return;
                    lastReport = clock.Elapsed;
                    progress.Report(new PatchProgress(PatchState.Downloading, route, file.Path, done, total, SpeedBytesPerSecond: done / clock.Elapsed.TotalSeconds));
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log.Warning(ex, "Could not fetch {Path} from {Url}", file.Path, file.Url);
                failed.Add(new PatchFinding(file.Path, ex.Message));
            }
            done = before + file.Size;
        }
        if (failed.Count > 0) return PatchOutcome.Failed(route, string.Join("; ", failed.Select(f => $"{f.Path}: {f.Problem}")), failed);
        return new PatchOutcome { State = PatchState.Updated, Route = route, Findings = found, FilesChanged = found.Count, BytesDownloaded = total };
    }

    private static string Local(string installDir, ManifestFile file) => Path.Combine(installDir, ManifestPath.ToLocal(file.Path));

    private static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Fetches the rest of <c>target.part</c>; a part whose hash then differs is dropped.</summary>
    private async Task DownloadAsync(string target, ManifestFile file, Action<long> received, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        await using (var output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write))
        {
            if (output.Length > file.Size) output.SetLength(0);
            if (output.Length < file.Size)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
                if (output.Length > 0) request.Headers.Range = new RangeHeaderValue(output.Length, null);
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // A server that ignores the range sends the whole file.
                if (response.StatusCode != HttpStatusCode.PartialContent) output.SetLength(0);
                output.Seek(0, SeekOrigin.End);
                await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var buffer = new byte[81920];
                for (int n; (n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    received(output.Length);
                }
            }
        }
        if (!await MatchesAsync(part, file, ct).ConfigureAwait(false))
        {
            File.Delete(part);
            throw new InvalidDataException("the downloaded file does not match its SHA-256");
        }
        File.Move(part, target, overwrite: true);
    }

    /// <summary>Passes each report on at once, on the reporting thread.</summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
