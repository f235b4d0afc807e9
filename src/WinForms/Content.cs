using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WowLauncher;

/// <summary>Raised when the content service answers 401: the player has to sign in first.</summary>
public sealed class NotSignedInException : Exception
{
    public NotSignedInException() : base("sign in to see the file list") { }
}

/// <summary>
/// What the service publishes, and what it costs to take.
///
/// The index is a JSON list of every file under the expansion's Data tree, with a size and a
/// SHA-256 for each. Comparing that list against the folder needs no archives and no manifest: the
/// index is the manifest.
/// </summary>
public sealed class ContentIndex
{
    [JsonPropertyName("ok")]    public bool    Ok    { get; set; }
    [JsonPropertyName("tree")]  public string? Tree  { get; set; }
    [JsonPropertyName("base")]  public string? Base  { get; set; }
    [JsonPropertyName("count")] public int     Count { get; set; }
    [JsonPropertyName("bytes")] public long    Bytes { get; set; }

    [JsonPropertyName("files")] public List<Entry> Files { get; set; } = new();

    public sealed class Entry
    {
        [JsonPropertyName("path")]   public string  Path   { get; set; } = "";
        [JsonPropertyName("size")]   public long    Size   { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("url")]    public string? Url    { get; set; }
    }

    /// <summary>
    /// GET the index. 401 means the sign-in is missing or stale — surface the sign-in button
    /// rather than an error.
    ///
    /// Throws <see cref="NotSignedInException"/> on 401.
    /// </summary>
    public static async Task<ContentIndex> FetchAsync(HttpClient http, string url, string token, CancellationToken ct)
    {
        using HttpRequestMessage req = new(HttpMethod.Get, url);
        // A blank token sends no Authorization header, so a server that requires one answers 401.
        if (!string.IsNullOrWhiteSpace(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using HttpResponseMessage resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // 401 is checked before EnsureSuccessStatusCode, which would otherwise throw a generic
        // HttpRequestException.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new NotSignedInException();
        resp.EnsureSuccessStatusCode();

        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Deserialize returns null only for a JSON body of null.
        return JsonSerializer.Deserialize<ContentIndex>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("the content index was empty");
    }
}

/// <summary>
/// Kept across runs: every file this build has already hashed, with the size and write time it
/// had then, so the next run can skip hashing it again.
/// </summary>
public sealed class LocalState
{
    [JsonPropertyName("files")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, Record> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>This file is advisory; a missing or stale one only re-hashes.</summary>
    private static string PathOf => Paths.Verified;

    public static LocalState Load()
    {
        try
        {
            if (!File.Exists(PathOf)) return new LocalState();
            return JsonSerializer.Deserialize<LocalState>(File.ReadAllText(PathOf)) ?? new LocalState();
        }
        catch { return new LocalState(); }   // a corrupt cache must never stop an update
    }

    public void Save()
    {
        try { File.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = false })); }
        catch (Exception ex) { Log.Write("could not save the verify cache: " + ex.Message); }
    }

    public void Remember(string rel, FileInfo fi, string sha)
        => Files[rel] = new Record { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Sha256 = sha };

    public sealed class Record
    {
        [JsonPropertyName("size")]   public long   Size   { get; set; }
        [JsonPropertyName("mtime")]  public long   Mtime  { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }
}

/// <summary>
/// Compare the published index against the folder, once.
///
/// Everything below is a function of the folder and the index, so it runs once and its result
/// lists what has to be downloaded and why.
/// </summary>
public sealed class SyncPlan
{
    /// <summary>
    /// The files the running launcher writes itself from the player's own answer, and must never fetch.
    /// </summary>
    public static bool IsLauncherOwned(string path)
        => !string.IsNullOrEmpty(path)
        && Path.GetFileName(path).Equals("realmlist.wtf", StringComparison.OrdinalIgnoreCase);

    public List<ContentIndex.Entry> Download { get; } = new();
    public long Bytes { get; private set; }
    public int UpToDate { get; private set; }
    public int Checked { get; private set; }

    /// <summary>Why each entry in <see cref="Download"/> will be fetched, for the log.</summary>
    private readonly Dictionary<string, string> _why = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every path passed to Add is given a reason, so this default only applies to paths the plan
    /// never added.
    /// </summary>
    public string WhyOf(string path) => _why.TryGetValue(path, out string? w) ? w : "differs from the published copy";

    public bool NothingToDo => Download.Count == 0;

    public static SyncPlan Build(ContentIndex ix, string gameDir, LocalState state, bool repair,
                                 Action<string, long, long>? report, CancellationToken ct)
    {
        SyncPlan plan = new();

        // Progress is reported against the bytes of every file that will be looked at.
        long total = 0, done = 0;
        foreach (ContentIndex.Entry f in ix.Files)
            if (!Patch.IsOptional(f.Path) && !IsLauncherOwned(f.Path)) total += f.Size;

        foreach (ContentIndex.Entry f in ix.Files)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(f.Url) || string.IsNullOrWhiteSpace(f.Path)) continue;
            if (Patch.IsOptional(f.Path) || IsLauncherOwned(f.Path)) continue;   // optional content and the launcher's own files are never fetched

            string local = Path.Combine(gameDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // Stops index paths such as "../x" from reading or writing outside the game folder.
            if (!IsInside(gameDir, local)) continue;   // only paths under the game folder are looked at or fetched
            FileInfo fi = new(local);

            // Missing files and size mismatches are queued without hashing, because the size alone
            // already proves they differ.
            if (!fi.Exists)            { plan.Add(f, "missing here");                                      done += f.Size; report?.Invoke(f.Path, done, total); continue; }
            if (fi.Length != f.Size)   { plan.Add(f, $"wrong size: {fi.Length} here, {f.Size} published"); done += f.Size; report?.Invoke(f.Path, done, total); continue; }

            // Can we stop checking it? size + mtime equal to what we recorded last time, and the
            // hash recorded then is the one published now.
            if (!repair && state.Files.TryGetValue(f.Path, out LocalState.Record? rec)
                && rec.Size == fi.Length && rec.Mtime == fi.LastWriteTimeUtc.Ticks
                && !string.IsNullOrWhiteSpace(f.Sha256) && rec.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                plan.UpToDate++;
                done += f.Size;
                report?.Invoke(f.Path, done, total);
                continue;
            }

            long startedAt = done;
            report?.Invoke(f.Path, done, total);
            plan.Checked++;

            string actual;
            try
            {
                // The hash progress is offset by startedAt, so the overall bar keeps moving
                // forward while one large file is read.
                actual = Sha256Of(local, ct, read => report?.Invoke(f.Path, startedAt + read, total));
            }
            catch (OperationCanceledException) { throw; }   // user cancellation is not a corrupt file
            catch { plan.Add(f, "could not be read");  done = startedAt + f.Size; continue; }

            done = startedAt + f.Size;

            if (!string.IsNullOrWhiteSpace(f.Sha256) && actual.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A fresh FileInfo picks up the file's current write time after hashing, so it
                // matches what the next run will read.
                state.Remember(f.Path, new FileInfo(local), actual);   // the next run can skip this one
                plan.UpToDate++;
            }
            else plan.Add(f, "checksum does not match the published copy");
        }

        // The cache is saved even when files are queued, so the files already confirmed do not
        // need hashing again.
        state.Save();
        return plan;
    }

    private static bool IsInside(string baseDir, string path)
    {
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator keeps a sibling such as "C:\Game2" from passing the check for
            // "C:\Game".
            string rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void Add(ContentIndex.Entry f, string why)
    {
        Download.Add(f);
        Bytes += f.Size;
        if (!string.IsNullOrEmpty(f.Path)) _why[f.Path] = why;
    }

    /// <summary>
    /// SHA-256 of a file as lowercase hex. The <c>read</c> callback gets the bytes hashed so far,
    /// at most every 150 ms.
    /// </summary>
    public static string Sha256Of(string path, CancellationToken ct, Action<long>? read = null)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream fs = File.OpenRead(path);
        byte[] buf = new byte[1024 * 1024];
        int n;
        long p = 0;
        DateTime lastAt = DateTime.UtcNow;
        // Cancellation is checked once per 1 MB block, so a large file stops promptly.
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buf, 0, n, null, 0);
            p += n;
            // Progress reports are rate-limited so the UI is not flooded on fast disks.
            if (read is not null && (DateTime.UtcNow - lastAt).TotalMilliseconds > 150) { read(p); lastAt = DateTime.UtcNow; }
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>Free bytes on the game folder's drive, or -1 when that cannot be found out.</summary>
    public static long FreeSpace(string gameDir)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameDir))!).AvailableFreeSpace; }
        catch { return -1; }
    }
}

/// <summary>
/// Whether a published version is newer than the one running. Missing parts count as 0.
/// </summary>
public static class Versions
{
    public static bool IsNewer(string published, string mine)
    {
        // When either version is blank the result is false, so no update is offered.
        if (string.IsNullOrWhiteSpace(published) || string.IsNullOrWhiteSpace(mine)) return false;
        return Version.TryParse(Pad(published), out Version? a)
            && Version.TryParse(Pad(mine), out Version? b)
            && a > b;
    }

    private static string Pad(string v)
    {
        var parts = new List<string>(v.Trim().Split('.'));
        while (parts.Count < 4) parts.Add("0");
        return string.Join('.', parts.GetRange(0, 4));
    }
}

/// <summary>One progress report: what is being worked on, how far along, a note and the rate in bytes per second.</summary>
public sealed record Progress(string What, long Done, long Total, string Note = "", double Rate = 0);

/// <summary>
/// Streams files from the content service into the game folder. Resumable: an interrupted
/// download picks up where it stopped instead of beginning again.
/// </summary>
public static class Downloader
{
    /// <summary>
    /// Fetch one file, resuming from its <c>.part</c> file when the server accepts the range, and
    /// verify it before it replaces the old copy.
    /// </summary>
    public static async Task<string> FetchAsync(HttpClient http, string url, string destFile, string expectSha256,
                                                IProgress<Progress> report, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
        string part = destFile + ".part";

        long have = File.Exists(part) ? new FileInfo(part).Length : 0;

        using HttpRequestMessage req = new(HttpMethod.Get, url);
        // The request asks for the bytes from "have" onward, to continue an earlier .part file.
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);

        using HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // Any answer other than 206 means the body is the whole file. Appending it to the old part
        // would corrupt the file, so the part is dropped.
        if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            // The server refused the range (or the service no longer holds this file); start clean.
            have = 0;
            File.Delete(part);
            // 416 (the part already holds every byte, e.g. cancelled while verifying) carries no file.
            if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                return await FetchAsync(http, url, destFile, expectSha256, report, ct).ConfigureAwait(false);
        }
        resp.EnsureSuccessStatusCode();

        // Content-Length covers only the remaining bytes, so the bytes already held are added. If
        // the length is not sent, total is just have.
        long total = (resp.Content.Headers.ContentLength ?? 0) + have;
        using (Stream net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        using (FileStream file = new(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            byte[] buf = new byte[64 * 1024];
            long done = have, lastBytes = have;
            DateTime last = DateTime.UtcNow;
            double rate = 0;

            int n;
            while ((n = await net.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;

                DateTime now = DateTime.UtcNow;
                if ((now - last).TotalSeconds > 0.15)
                {
                    double inst = (done - lastBytes) / (now - last).TotalSeconds;
                    // The rate is smoothed so one slow or fast slice does not make the number
                    // jump. Each new reading counts for 30% of the result.
                    rate = rate <= 0 ? inst : rate * 0.7 + inst * 0.3;
                    report.Report(new Progress(Path.GetFileName(destFile), done, total, "", rate));
                    last = now; lastBytes = done;
                }
            }
        }

        // Verify before committing, so a corrupt download never replaces a good file.
        if (!string.IsNullOrWhiteSpace(expectSha256))
        {
            // 1 of 1 shows the bar as full while the hash is checked.
            report.Report(new Progress(Path.GetFileName(destFile), 1, 1, "verifying"));
            string actual = await Sha256Async(part, ct).ConfigureAwait(false);
            if (!actual.Equals(expectSha256, StringComparison.OrdinalIgnoreCase))
            {
                // The part is deleted so the next attempt starts over instead of resuming from bad
                // bytes.
                File.Delete(part);
                throw new InvalidDataException($"downloaded file does not match the published hash\nexpected {expectSha256}\ngot      {actual}");
            }
        }

        // The old file is deleted first because File.Move without overwrite throws when the
        // destination exists.
        if (File.Exists(destFile)) File.Delete(destFile);
        File.Move(part, destFile);
        return destFile;
    }

    public static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream fs = File.OpenRead(path);
        return Convert.ToHexString(await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false)).ToLowerInvariant();
    }

    /// <summary>Extract a ZIP into the target folder, refusing any entry that would land outside it.</summary>
    public static void Unpack(string archive, string targetDir, IProgress<Progress> report)
    {
        Directory.CreateDirectory(targetDir);
        string root = Path.GetFullPath(targetDir);
        string rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;

        using ZipArchive zip = ZipFile.OpenRead(archive);
        int i = 0;
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            i++;
            // Entries with an empty Name are directories. Their folders are created when files
            // inside them are extracted.
            if (string.IsNullOrEmpty(e.Name)) continue;                    // directory entry
            string outPath = Path.GetFullPath(Path.Combine(root, e.FullName));
            // GetFullPath resolves "..", so entries like "../../x" are caught here. The whole
            // unpack fails instead of skipping that entry.
            if (!outPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("the archive tries to write outside the game folder: " + e.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            e.ExtractToFile(outPath, overwrite: true);
            // Reported every 25 entries, so a final stretch of fewer than 25 entries gets no
            // report of its own.
            if (i % 25 == 0) report.Report(new Progress(Path.GetFileName(archive), i, zip.Entries.Count, "unpacking"));
        }
    }
}
