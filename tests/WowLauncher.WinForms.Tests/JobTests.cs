/*
 * Starts the portal script with python3 on a free loopback port as one xUnit class fixture shared
 * by every test in JobTests. The fixture waits until the manifest answers, signs in and fetches
 * the content index once, and each test then runs launcher code against those results. Tests that
 * touch MainForm reach its private members by reflection. They run inside NoHang.Run so that a
 * failure shown in a MessageBox cannot stall the run. Because a form installs a WinForms context
 * that nothing pumps, async launcher calls made after a form exists are run through Task.Run and
 * waited on.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;

namespace WowLauncher.Tests;

/// <summary>Runs the portal stand-in (stubs/portal) on a free loopback port for the job tests, signed in as its sample account.</summary>
public sealed class PortalFixture : IDisposable
{
    private readonly Process _portal;
    public string Url { get; }
    public HttpClient Http { get; } = new();
    public Manifest Manifest { get; }
    public ContentIndex Index { get; }

    public PortalFixture()
    {
        // Walks up from the test output folder until it finds stubs/portal/portal.py; if it
        // reaches the filesystem root, Parent is null and the next FullName access throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "portal", "portal.py"))) root = root.Parent!;
        int port = Loopback.FreePort();
        Url = $"http://127.0.0.1:{port}";
        string stubs = Path.Combine(root.FullName, "stubs", "portal");
        // The cache folder is named after the port, so fixtures on different ports never share a
        // cache; --launcher-build points at the launcher built next to the tests.
        _portal = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(stubs, "portal.py")}\" --data \"{Path.Combine(stubs, "sample")}\" --port {port} " +
            $"--cache \"{Path.Combine(Path.GetTempPath(), "wl-portal-" + port)}\" --launcher-build \"{Path.Combine(AppContext.BaseDirectory, "WowLauncher.exe")}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both streams are redirected, so they are drained asynchronously with handlers that
        // discard the text; without this the child could block on a full pipe.
        _portal.OutputDataReceived += (_, _) => { };
        _portal.ErrorDataReceived += (_, _) => { };
        _portal.BeginOutputReadLine();
        _portal.BeginErrorReadLine();
        // Polls the manifest until the portal is up: failures on attempts 0 to 99 are swallowed
        // with a 200 ms pause, about 20 s in all, and on attempt 100 the filter no longer matches
        // and the error fails the fixture.
        for (int i = 0; Manifest == null; i++)
        {
            try { Manifest = Task.Run(() => Manifest.FetchAsync(Url + "/api/launcher/manifest", Http)).Result; }
            catch when (i < 100) { Thread.Sleep(200); }
        }
        // The sample account accepts "secret"; the token from it is used once to fetch the content
        // index that every test shares.
        string token = SignIn("secret")!;
        Index = Task.Run(() => ContentIndex.FetchAsync(Http, Url + "/api/content/player-client", token, CancellationToken.None)).Result;
    }

    /// <summary>Signs in through the launcher's own dialog; null when the portal refuses.</summary>
    public string? SignIn(string password)
    {
        using var dialog = new SignInDialog(Http, Url + "/api/launcher/login", null);
        // Task.Run keeps the await inside SignInAsync off this thread, whose WinForms context from
        // the dialog is never pumped; Token is returned only when SignInAsync reports true.
        return Task.Run(() => dialog.SignInAsync("tester", password)).Result ? dialog.Token : null;
    }

    public Task Fetch(string url, string dest, string? sha)
        => Task.Run(() => Downloader.FetchAsync(Http, url, dest, sha!, new Progress<Progress>(), CancellationToken.None));

    /// <summary>Downloads what a check of <paramref name="dir"/> says is missing, as Install does.</summary>
    public async Task<SyncPlan> Sync(string dir)
    {
        // Builds the plan against an empty LocalState, so only what is on disk in dir counts.
        // Index paths use '/', and each one is converted to the OS separator before it is used as
        // the download target.
        var plan = SyncPlan.Build(Index, dir, new LocalState(), false, null, CancellationToken.None);
        foreach (var f in plan.Download) await Fetch(f.Url!, Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar)), f.Sha256);
        return plan;
    }

    /// <summary>
    /// Single throws when the group or file id is absent or appears twice, so a change to the
    /// sample data shows up as a failure here.
    /// </summary>
    public Manifest.Item Item(string group, string id) => Manifest.Groups.Single(g => g.Id == group).Files.Single(f => f.Id == id);

    public void Dispose()
    {
        // Kill can throw if the portal has already exited; the error is swallowed so that Http is
        // still disposed.
        try { _portal.Kill(); } catch { }
        Http.Dispose();
    }
}

/// <summary>One test per WinForms job, through the launcher's code against the portal stand-in.</summary>
public class JobTests : IClassFixture<PortalFixture>
{
    private readonly PortalFixture _portal;
    public JobTests(PortalFixture portal) => _portal = portal;

    /// <summary>
    /// GetType() reads the runtime type, and a NonPublic instance lookup does not see private
    /// members declared on base classes; a renamed member makes the ! turn into a
    /// NullReferenceException.
    /// </summary>
    static object? Call(object target, string method, params object[] args)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    static void Set(object target, string field, object? value)
        => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    static object? Get(object target, string field)
        => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

    [Fact]
    public void Start_reads_the_realm_and_the_groups_from_the_manifest()
    {
        var m = _portal.Manifest;
        Assert.Equal(("Test Realm", "127.0.0.1:3724"), (m.Realm!.Name, m.Realm.Realmlist));
        Assert.NotNull(m.Realm.Up);
        // Assert.Equal compares sequences in order, so the manifest must list installers before
        // addons.
        Assert.Equal(new[] { "installers", "addons" }, m.Groups.Select(g => g.Id));
    }

    [Fact]
    public void The_chosen_game_folder_is_saved_and_read_back()
    {
        using var dir = new TempDir();
        using var form = new MainForm();
        Set(form, "_gameDir", dir.Path);
        // SaveSettings persists the _gameDir set above, and LoadSettings must return that same
        // folder.
        Call(form, "SaveSettings");
        Assert.Equal(dir.Path, Call(form, "LoadSettings"));
    }

    [Fact]
    public async Task Sign_in_refuses_a_wrong_password_and_its_token_opens_the_content_index()
    {
        string url = _portal.Url + "/api/content/player-client";
        // An empty token is refused with NotSignedInException; no form exists yet, so a plain
        // await is still fine here.
        await Assert.ThrowsAsync<NotSignedInException>(() => ContentIndex.FetchAsync(_portal.Http, url, "", CancellationToken.None));
        // No await after a form is made: the form puts a WinForms context on this thread that nothing pumps.
        Assert.Null(_portal.SignIn("wrong"));
        string token = _portal.SignIn("secret")!;
        var index = Task.Run(() => ContentIndex.FetchAsync(_portal.Http, url, token, CancellationToken.None)).Result;
        Assert.Contains(index.Files, f => f.Path == "optional/readme.txt");
    }

    [Fact]
    public void Check_of_an_empty_folder_lists_the_client_but_not_optional_or_launcher_files()
    {
        using var dir = new TempDir();
        // In an empty folder, every file that is not excluded counts as missing.
        var plan = SyncPlan.Build(_portal.Index, dir.Path, new LocalState(), false, null, CancellationToken.None);
        Assert.Contains(plan.Download, f => f.Path == "Wow.exe");
        // Optional patch files and launcher-owned files must never be planned, even when they are
        // absent.
        Assert.DoesNotContain(plan.Download, f => Patch.IsOptional(f.Path) || SyncPlan.IsLauncherOwned(f.Path));
    }

    [Fact]
    public async Task Install_brings_the_folder_up_to_date_with_installer_and_realmlist()
    {
        using var dir = new TempDir();
        await _portal.Sync(dir.Path);
        // A second check, this time with the flag set to true, must find nothing left to do after
        // Sync.
        Assert.True(SyncPlan.Build(_portal.Index, dir.Path, new LocalState(), true, null, CancellationToken.None).NothingToDo);
        var hd = _portal.Item("installers", "HD-Interface");
        string tmp = Path.Combine(dir.Path, "hd.bin");
        await _portal.Fetch(hd.Url!, tmp, hd.Sha256);
        // The installer archive is unpacked straight into the game folder; the sample archive
        // holds Interface/Glues/readme.txt.
        Downloader.Unpack(tmp, dir.Path, new Progress<Progress>());
        Assert.True(File.Exists(Path.Combine(dir.Path, "Interface", "Glues", "readme.txt")));
        GameFolder.WriteRealmlist(dir.Path, _portal.Manifest.Realm!.Realmlist!);
        Assert.Equal("127.0.0.1:3724", GameFolder.CurrentRealmlist(dir.Path));
    }

    /// <summary>Runs Install off the form's thread, whose WinForms context nothing pumps; the form has no window handle.</summary>
    static void Install(MainForm form)
    {
        // Clears the context the form installed on this thread while Wait blocks it, so nothing
        // captured from here is posted to a queue that is never pumped.
        SynchronizationContext.SetSynchronizationContext(null);
        // InstallAsync starts on a pool thread, and its Task is waited on; a failure surfaces as
        // an AggregateException.
        Task.Run(() => (Task)Call(form, "InstallAsync")!).Wait();
    }

    [Fact]
    public void Install_without_a_check_stops_when_its_own_check_fails()
    {
        using var dir = new TempDir();
        NoHang.Run(() =>
        {
            using var form = new MainForm();
            Set(form, "_manifest", _portal.Manifest);
            Set(form, "_content", _portal.Index);
            Set(form, "_gameDir", dir.Path);
            // The check's progress goes through BeginInvoke, which fails without a window handle.
            Install(form);
            // Without a window handle, the progress BeginInvoke throws, and Install must report it
            // as a failed check.
            Assert.StartsWith("check failed", ((Control)Get(form, "_status")!).Text);
        });
        // Install stopped at its check, so no realmlist was written.
        Assert.Null(GameFolder.CurrentRealmlist(dir.Path));
    }

    [Fact]
    public async Task Our_addon_installs_into_Interface_AddOns()
    {
        using var dir = new TempDir();
        var addon = _portal.Item("addons", "RealmBank");
        Assert.True(addon.Ours);
        string zip = Path.Combine(dir.Path, "RealmBank.zip");
        await _portal.Fetch(addon.UrlInternal!, zip, addon.Sha256);
        Downloader.Unpack(zip, Path.Combine(dir.Path, addon.Path!), new Progress<Progress>());
        Assert.True(File.Exists(Path.Combine(dir.Path, "Interface", "AddOns", "RealmBank", "RealmBank.toc")));
        Assert.True(_portal.Item("addons", "mapnotes").IsBrowserOnly);
    }

    [Fact]
    public void Install_puts_an_addon_without_a_path_into_Interface_AddOns_and_the_Addons_page_shows_it()
    {
        using var dir = new TempDir();
        var addon = _portal.Item("addons", "RealmBank");
        string published = addon.Path!;
        // The item belongs to the shared fixture manifest, so its published path is put back in
        // finally for the other tests.
        addon.Path = null;
        try
        {
            NoHang.Run(() =>
            {
                using var form = new MainForm();
                ((LocalState)Get(form, "_state")!).Files.Remove("addon:RealmBank");
                Set(form, "_manifest", _portal.Manifest);
                Set(form, "_gameDir", dir.Path);
                Call(form, "Refill");
                Install(form);
                // AddonRow builds the Addons page row for this item; after Install it must show as
                // installed and current.
                Assert.Equal("installed · up to date", ((Ledger.Row)Call(form, "AddonRow", addon)!).State);
            });
        }
        finally { addon.Path = published; }
        Assert.True(File.Exists(Path.Combine(dir.Path, "Interface", "AddOns", "RealmBank", "RealmBank.toc")));
    }

    [Fact]
    public async Task Published_patches_download_disabled_and_enable()
    {
        using var dir = new TempDir();
        var readme = _portal.Index.Files.Single(f => f.Path == "optional/readme.txt");
        // The index's readme.txt is the patch list itself; the test downloads the first patch it
        // names.
        var patch = Patch.Parse(await _portal.Http.GetStringAsync(readme.Url))[0];
        foreach (var file in patch.Files)
        {
            var entry = _portal.Index.Files.Single(f => f.Path == "optional/" + file);
            // DownloadTarget puts each file under Data/Patches, which is why a fresh download
            // reads as Disabled.
            await _portal.Fetch(entry.Url!, Patch.DownloadTarget(dir.Path, file), entry.Sha256);
        }
        Assert.Equal(Patch.State.Disabled, Patch.StateOf(patch, dir.Path));
        Patch.Enable(patch, dir.Path);
        Assert.Equal(Patch.State.Enabled, Patch.StateOf(patch, dir.Path));
    }

    [Fact]
    public void Server_modules_show_on_off_and_installed_and_only_a_published_source_opens()
    {
        using var form = new MainForm();
        Set(form, "_manifest", _portal.Manifest);
        Call(form, "RefillModules");
        // Reads the private cell list of the module grid that RefillModules filled from the
        // manifest.
        var cells = (List<Grid.Cell>)Get(Get(form, "_moduleGrid")!, "_cells")!;
        Assert.Equal(new[] { "on", "off", "installed" }, cells.Select(c => c.State));
        // Only the first module has a click handler, matching the one module with a published
        // source.
        Assert.Equal(new[] { true, false, false }, cells.Select(c => c.OnClick != null));
    }

    [Fact]
    public void Your_account_opens_the_portal_account_page_in_the_browser()
    {
        using var dir = new TempDir();
        string opened = System.IO.Path.Combine(dir.Path, "opened.txt");
        // A fake xdg-open writes its first argument to opened.txt. It goes first on PATH,
        // separated with ':', so Open finds it first, and PATH is restored in finally.
        string browser = dir.Put("xdg-open", $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        Process.Start("chmod", "+x " + browser).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir.Path + ":" + path);
        try { NoHang.Run(() => typeof(MainForm).GetMethod("Open", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { _portal.Url + "/panel" })); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The opener runs as a separate process, so the file is polled for up to 100 × 100 ms.
        for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(100);
        Assert.Equal(_portal.Url + "/panel", File.ReadAllText(opened).Trim());
    }

    [Fact]
    public void Log_window_shows_the_log()
    {
        // The line is logged before the window exists, so the window must show log text that was
        // written earlier.
        Log.Write("log window marker");
        using var window = new LogWindow();
        Assert.Contains("log window marker", window.Controls.OfType<TextBox>().Single().Text);
    }

    [Fact]
    public async Task A_newer_launcher_is_offered_and_its_download_verifies()
    {
        var launcher = _portal.Manifest.Launcher!;
        Assert.True(Versions.IsNewer(launcher.Version!, typeof(MainForm).Assembly.GetName().Version!.ToString()));
        using var dir = new TempDir();
        // ForThisProcess picks the build for the running process; Fetch checks its SHA-256, so the
        // test passes only if the download verifies.
        var build = launcher.ForThisProcess()!;
        await _portal.Fetch(build.Url!, Path.Combine(dir.Path, $"WowLauncher-{launcher.Version}.exe"), build.Sha256);
    }

    [Fact]
    public async Task Play_starts_Wow_exe_in_the_game_folder()
    {
        using var dir = new TempDir();
        await _portal.Sync(dir.Path);
        NoHang.Run(() =>
        {
            using var form = new MainForm();
            Set(form, "_gameDir", dir.Path);
            // Play launches the Wow.exe that Sync downloaded; the sample executable writes
            // started.log with the folder it runs in.
            Call(form, "Play");
        });
        string log = Path.Combine(dir.Path, "started.log");
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.Contains("dir: " + dir.Path, File.ReadAllText(log));
    }
}
