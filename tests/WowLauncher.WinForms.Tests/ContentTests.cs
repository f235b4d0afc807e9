/*
 * Tests the WinForms launcher's content code: SyncPlan.Build choosing which index files to
 * download, LocalState's verify cache, Downloader.FetchAsync resuming and checking hashes,
 * Downloader.Unpack keeping entries inside the target, and Manifest.FetchAsync reading a manifest.
 * Files live in a TempDir. Served is a local server that can ignore ranges and records each Range
 * header it is asked for.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace WowLauncher.Tests;

// One class: SyncPlan and LocalState both write the verify cache, so they must not run side by side.
public class SyncPlanTests
{
    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 text.
    /// </summary>
    static string Sha(string text) => Convert.ToHexString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Builds an entry whose size and hash match the given text, unless sha overrides the hash,
    /// with a loopback URL that ends in the path.
    /// </summary>
    static ContentIndex.Entry E(string path, string text, string? sha = null)
        => new() { Path = path, Size = Encoding.UTF8.GetByteCount(text), Sha256 = sha ?? Sha(text), Url = "http://127.0.0.1/" + path };

    [Fact]
    public void Build_queues_missing_wrong_size_and_wrong_hash_and_skips_what_it_must_not_fetch()
    {
        using var dir = new TempDir();
        dir.Put("Data/good.MPQ", "good");
        dir.Put("Data/short.MPQ", "abc");
        // bad.MPQ has the same 4-byte length as good but different content, so only its hash can
        // tell them apart; short.MPQ is 3 bytes where its entry says 6.
        dir.Put("Data/bad.MPQ", "evil");
        var ix = new ContentIndex
        {
            Files =
            {
                E("Data/good.MPQ", "good"), E("Data/missing.MPQ", "new"), E("Data/short.MPQ", "abcdef"), E("Data/bad.MPQ", "good"),
                E("optional/patch-Z.MPQ", "hd"), E("Data/enUS/realmlist.wtf", "set realmlist x"), E("../outside.MPQ", "out"),
                new() { Path = "Data/nolink.MPQ", Size = 1 },
            },
        };
        var state = new LocalState();
        var plan = SyncPlan.Build(ix, dir.Path, state, false, null, CancellationToken.None);

        // Only the three Data files that are missing or wrong are queued, in index order. The
        // optional patch, the realmlist file, the path that leaves the folder and the entry with
        // no URL are all skipped.
        Assert.Equal(new[] { "Data/missing.MPQ", "Data/short.MPQ", "Data/bad.MPQ" }, plan.Download.Select(f => f.Path));
        Assert.Equal("missing here", plan.WhyOf("Data/missing.MPQ"));
        Assert.StartsWith("wrong size", plan.WhyOf("Data/short.MPQ"));
        Assert.Equal("checksum does not match the published copy", plan.WhyOf("Data/bad.MPQ"));
        Assert.Equal(1, plan.UpToDate);
        // Checked counts the files that were hashed, here good and bad: short fails on size
        // without being read, and missing has nothing to read.
        Assert.Equal(2, plan.Checked);

        // The verified file is remembered, so the next check reads only the bad one again; repair reads both.
        Assert.Equal(1, SyncPlan.Build(ix, dir.Path, state, false, null, CancellationToken.None).Checked);
        Assert.Equal(2, SyncPlan.Build(ix, dir.Path, state, true, null, CancellationToken.None).Checked);
    }

    [Fact]
    public void LocalState_Load_keeps_lookups_case_insensitive()
    {
        var state = new LocalState();
        state.Files["Data/Common.MPQ"] = new LocalState.Record { Size = 1, Sha256 = "ab" };
        state.Save();
        // Save takes no path, so it writes the shared cache; the key saved in mixed case is found
        // again in lower case after Load.
        Assert.True(LocalState.Load().Files.ContainsKey("data/common.mpq"));
    }
}

public class DownloaderTests
{
    /// <summary>
    /// 5000 bytes of i*7 cut to a byte, so a wrong offset on resume changes both the content and
    /// the hash.
    /// </summary>
    static readonly byte[] Body = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
    static readonly string BodySha = Convert.ToHexString(SHA256.Create().ComputeHash(Body)).ToLowerInvariant();
    /// <summary>
    /// A Progress with no handler, so reports go nowhere.
    /// </summary>
    static readonly IProgress<Progress> Quiet = new Progress<Progress>();

    [Theory]
    [InlineData(true)]    // 206: the kept part is continued
    [InlineData(false)]   // 200: the server ignores the range, so the part is dropped and it starts over
    public async Task Fetch_resumes_a_part_file_only_when_the_server_answers_206(bool ranges)
    {
        using var dir = new TempDir();
        using var server = new Served { Ranges = ranges };
        server.Files["f.bin"] = Body;
        string dest = Path.Combine(dir.Path, "f.bin");
        // With ranges, the part holds the correct first 1200 bytes. Without them, it holds zeros,
        // which would corrupt the file if the 200 answer were appended to them.
        File.WriteAllBytes(dest + ".part", ranges ? Body.Take(1200).ToArray() : new byte[1200]);

        using var http = new HttpClient();
        Assert.Equal(dest, await Downloader.FetchAsync(http, server.Base + "f.bin", dest, BodySha, Quiet, CancellationToken.None));
        Assert.Equal(Body, File.ReadAllBytes(dest));
        // In both cases exactly one request is made, and it asks to continue from byte 1200.
        Assert.Equal("bytes=1200-", server.RangesAsked.Single());
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public async Task Fetch_starts_over_when_the_part_already_holds_the_whole_file()
    {
        using var dir = new TempDir();
        using var server = new Served();
        server.Files["f.bin"] = Body;
        string dest = Path.Combine(dir.Path, "f.bin");
        File.WriteAllBytes(dest + ".part", Body);

        using var http = new HttpClient();
        await Downloader.FetchAsync(http, server.Base + "f.bin", dest, BodySha, Quiet, CancellationToken.None);
        Assert.Equal(Body, File.ReadAllBytes(dest));
        // A part of full length first asks for bytes from 5000 on; the second request has no Range
        // header, recorded as null, and fetches the whole file.
        Assert.Equal(new[] { "bytes=5000-", null }, server.RangesAsked);
    }

    [Fact]
    public async Task Fetch_refuses_a_hash_mismatch_and_keeps_no_part()
    {
        using var dir = new TempDir();
        using var server = new Served();
        server.Files["f.bin"] = Body;
        string dest = Path.Combine(dir.Path, "f.bin");
        using var http = new HttpClient();
        // Sixty-four zeros cannot match the body's hash, and the refused download leaves neither
        // the file nor its part behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => Downloader.FetchAsync(http, server.Base + "f.bin", dest, new string('0', 64), Quiet, CancellationToken.None));
        Assert.False(File.Exists(dest));
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public void Unpack_extracts_inside_and_refuses_an_entry_outside_the_target()
    {
        using var dir = new TempDir();
        string Zip(string name, params string[] entries)
        {
            string path = Path.Combine(dir.Path, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var e in entries) using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write("x");
            return path;
        }
        string target = Path.Combine(dir.Path, "AddOns");
        Downloader.Unpack(Zip("ok.zip", "Bags/", "Bags/Bags.toc"), target, Quiet);
        Assert.True(File.Exists(Path.Combine(target, "Bags", "Bags.toc")));
        // ../evil.txt resolves to the parent of AddOns, so Unpack throws and nothing is written
        // there.
        Assert.Throws<InvalidDataException>(() => Downloader.Unpack(Zip("evil.zip", "../evil.txt"), target, Quiet));
        Assert.False(File.Exists(Path.Combine(dir.Path, "evil.txt")));
    }
}

public class ManifestTests
{
    [Fact]
    public async Task Fetch_reads_nulls_as_no_state_and_tells_pages_from_files()
    {
        using var server = new Served();
        server.Files["manifest"] = Encoding.UTF8.GetBytes("""
            { "Version": "3", "generated": "2026-12-13T18:00:00Z",
              "realm": { "name": "Test Realm", "realmlist": "127.0.0.1:3724", "up": null },
              "groups": [
                { "id": "installers", "files": [
                  { "id": "a", "url": "http://x.example/files/a.zip", "sha256": "ab", "unpack": true },
                  { "id": "b", "url": "http://x.example/get/" },
                  { "id": "c", "url": "http://x.example/b.html" },
                  { "id": "d", "url": "" } ] },
                { "id": "addons", "files": null } ],
              "modules": [ { "id": "m1", "enabled": null }, { "id": "m2", "enabled": false } ],
              "launcher": { "version": "1.2.0", "x64": { "url": "u64" }, "x86": { "url": "u86" } } }
            """);
        using var http = new HttpClient();
        var m = await Manifest.FetchAsync(server.Base + "manifest", http);

        Assert.Equal("3", m.Version);
        // A null up stays null instead of becoming false, and a null enabled stays distinct from
        // false.
        Assert.Null(m.Realm!.Up);
        Assert.Equal(new bool?[] { null, false }, m.Modules.Select(x => x.Enabled));
        Assert.Empty(m.Groups.Single(g => g.Id == "addons").Files);
        // The URL ending in a slash and the .html page are browser-only; the .zip download and the
        // empty URL are not.
        Assert.Equal(new[] { false, true, true, false }, m.Groups[0].Files.Select(f => f.IsBrowserOnly));
        Assert.True(m.Groups[0].Files[0].Unpack);
        // ForThisProcess picks the x64 or x86 entry by the bitness of the running process.
        Assert.Equal(Environment.Is64BitProcess ? "u64" : "u86", m.Launcher!.ForThisProcess()!.Url);

        // A path the server does not hold ends in HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Manifest.FetchAsync(server.Base + "gone", http));
    }
}
