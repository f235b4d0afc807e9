/*
 * Tests the Options page view model as built by OptionsPage, which acts as the folder picker,
 * clipboard and screen. Picks come from a queue, clipboard text is kept in a field, and the screen
 * always reports 1920x1080. Each test gets a temporary root with app paths and a home folder.
 * Settings are read back from disk through a new ConfigService. Text-box behaviour is driven with
 * headless input, and sign-in and profile sync run against BackendStandIn.
 */
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WowLauncher.Localization;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.Startup;
using WowLauncher.ViewModels;
using WowLauncher.Views;
using Xunit;

namespace WowLauncher.Tests;

/// <summary>The Options page built as App.CreateShell builds it, with a picker, clipboard and screen that answer from the test.</summary>
public sealed class OptionsPage : IFolderPickerService, IClipboardService, IDisplayResolution, IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("wl-options-").FullName;
    /// <summary>
    /// Each PickFolderAsync call takes the next queued entry; Dequeue throws if a test queued
    /// nothing.
    /// </summary>
    public readonly Queue<string?> Picks = new();
    public readonly List<string> Opened = new();
    public string Clipboard = "";
    public ProblemReportViewModel? Report;

    public OptionsPage()
    {
        Paths = AppPaths.UnderRoot(Path.Combine(Root, "app"));
        Home = Path.Combine(Root, "home");
        Directory.CreateDirectory(Home);
    }

    public AppPaths Paths { get; }
    public string Home { get; }

    public SettingsViewModel Create(LauncherConfig config, IConfigService? configService = null,
        IProblemReportSender? sender = null, Func<int?>? selectedBuild = null, InitStepReport[]? startReport = null,
        string backend = "")
    {
        configService ??= new ConfigService(Paths);
        // Auth is replaced on every Create, so it always belongs to the page built last; tests use
        // it to register and to read the token.
        Auth = new LauncherAuthService(new TokenStore(Paths), new HttpClient(), () => backend);
        // The same object is passed three times, as picker, clipboard and screen. Problem reports
        // are kept in Report instead of being shown, and whatever the page asks to open is added
        // to Opened.
        return new(config, configService, Paths, Home, "1.2.3", this, this, this,
            new LinuxDesktopIntegration(Paths, "/opt/launcher/WowLauncher"), new UpdateCheckLog(Paths),
            sender ?? new HttpProblemReportSender(new HttpClient(), () => ""),
            Auth, new ProfileSyncService(config, configService, Auth, new HttpClient(), () => backend),
            report => { Report = report; return Task.CompletedTask; }, Opened.Add, selectedBuild ?? (() => null), startReport ?? []);
    }

    public LauncherAuthService Auth { get; private set; } = null!;

    public Task<string?> PickFolderAsync(string title, string? startAt = null) => Task.FromResult(Picks.Dequeue());
    public Task<bool> SetTextAsync(string text) { Clipboard = text; return Task.FromResult(true); }
    public string Current() => "1920x1080";

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

[Collection("Loc")]
public sealed class OptionsPageTests : IDisposable
{
    private readonly OptionsPage _page = new();

    public void Dispose() => _page.Dispose();

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_page.Root, name)).FullName;

    [Fact]
    public void WowPath_IsSaved_AndTheNoticeShowsWhenTheConfigCannotBeWritten()
    {
        var service = new ConfigService(_page.Paths);
        var page = _page.Create(new LauncherConfig(), service);

        page.WowPath = "/games/wow/Wow.exe";
        // Setting WowPath saves at once, which the read through a new service proves.
        Assert.Equal("/games/wow/Wow.exe", new ConfigService(_page.Paths).Load().WowExecutablePath);
        Assert.False(page.HasNotice);

        // A directory at the config path plus ".tmp" blocks the write, so the next save fails and
        // the page raises its notice.
        Directory.CreateDirectory(_page.Paths.ConfigFilePath + ".tmp");
        page.WowPath = "/elsewhere/Wow.exe";
        Assert.True(page.HasNotice);
    }

    // On the UI thread: captions of windows other tests opened follow the switch.
    [AvaloniaFact]
    public void Language_SwitchesEveryTextAtOnce_AndFollowGameSpeaksTheGameLocale()
    {
        var service = new ConfigService(_page.Paths);
        var page = _page.Create(new LauncherConfig { Locale = "frFR" }, service);
        try
        {
            // Choosing German saves "de", and texts built by the page switch at once, including
            // the runtime choice "Automatisch".
            page.SelectedLanguage = page.Languages.Single(l => l.Code == "de");
            Assert.Equal("de", new ConfigService(_page.Paths).Load().LauncherLanguage);
            Assert.Equal("Automatisch", page.SelectedRuntime);

            // The follow-the-game entry turns the game locale frFR into launcher language fr.
            page.SelectedLanguage = page.Languages.Single(l => l.Code == "");
            Assert.Equal("fr", Loc.Current);
        }
        finally
        {
            // Loc is static, so English is restored for the other tests in the Loc collection.
            Loc.Current = "en";
        }
    }

    [AvaloniaFact]
    public async Task InstallFolder_TakesABrowsedFolder_AndTheBoxRefusesOneItCannotUse_ShowingTheKeptOneAgain()
    {
        var config = new LauncherConfig();
        var page = _page.Create(config);
        var good = Folder("clients");
        // A plain file: a path under it can never become a folder.
        var blocker = Path.Combine(_page.Root, "file");
        File.WriteAllText(blocker, "");
        _page.Picks.Enqueue(good);
        await page.BrowseInstallFolderCommand.ExecuteAsync(null);
        Assert.Equal(good, config.PreferredInstallRoot);

        var window = new Window { Content = new SettingsView { DataContext = page } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The install folder box is found by the folder it shows.
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(b => b.Text == good);
        ShellTests.Click(window, box);
        box.SelectAll();
        // Select-all followed by typing replaces the whole text. Tab then moves focus off the box,
        // after which the test expects the typed value to have been checked.
        window.KeyTextInput(Path.Combine(blocker, "sub"));
        window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
        Dispatcher.UIThread.RunJobs();

        // The refused folder leaves the config unchanged, and the box shows the kept folder again.
        Assert.Equal(good, config.PreferredInstallRoot);
        Assert.Equal(good, box.Text);
        Assert.True(page.HasNotice);
        window.Close();
    }

    [Fact]
    public async Task LocateClient_RecordsTheBuildItsExecutableNames()
    {
        var client = Folder("wow");
        // The version resource keeps its key and value as UTF-16, the value after padding.
        File.WriteAllBytes(Path.Combine(client, "WoW.exe"), Encoding.Unicode.GetBytes("MZ..FileVersion\0\01.12.1.5875\0"));
        var other = Folder("modern");
        File.WriteAllText(Path.Combine(other, "Wow.exe"), "");
        // Only build 42597 has a known install. The selected build 5875 has none, so the page asks
        // for the client's location.
        var config = new LauncherConfig { ClientInstalls = { [42597] = other } };
        var page = _page.Create(config, selectedBuild: () => 5875);
        Assert.True(page.NeedsClientLocation);
        _page.Picks.Enqueue(client);

        await page.LocateClientCommand.ExecuteAsync(null);

        Assert.Equal(client, config.ClientInstalls[5875]);
        Assert.False(page.NeedsClientLocation);
        Assert.True(page.ShowResetVideo);
    }

    [Fact]
    public void ResetVideo_DropsTheDisplaySettings_AndAHorizonTheClientRefuses()
    {
        var client = Folder("wow");
        File.WriteAllText(Path.Combine(client, "Wow.exe"), "");
        var wtf = Path.Combine(Folder("wow/WTF"), "Config.wtf");
        // After the reset the expected text keeps farclip and locale in their order. It drops the
        // other display lines and appends the resolution this class reports.
        File.WriteAllText(wtf, "SET gxResolution \"3840x2160\"\r\nSET farclip \"777\"\r\nSET horizonfarclip \"900\"\r\nSET gxWindow \"0\"\r\nSET locale \"enUS\"\r\n");
        var page = _page.Create(new LauncherConfig { ClientInstalls = { [5875] = client } });

        page.ResetVideoCommand.Execute(null);

        Assert.Equal("SET farclip \"777\"\r\nSET locale \"enUS\"\r\nSET gxResolution \"1920x1080\"\r\n", File.ReadAllText(wtf));
        Assert.Equal("Video settings reset; resolution set to 1920x1080.", page.ResetVideoStatus);
    }

    [Fact]
    public void Runtime_ACustomWineIsWhatPlayUses_AndAMissingOneFallsBack()
    {
        var config = new LauncherConfig();
        var page = _page.Create(config);
        var wine = Path.Combine(_page.Root, "my-wine");
        File.WriteAllText(wine, "");

        // RuntimeChoices is indexed with the enum's number, so the list order must follow
        // LinuxRuntimeKind.
        page.SelectedRuntime = page.RuntimeChoices[(int)LinuxRuntimeKind.Custom];
        page.CustomRuntimePath = wine;

        Assert.True(page.IsCustomRuntime);
        Assert.Equal("custom", config.LinuxRuntime);
        Assert.Equal($"The game runs with {wine}.", page.RuntimeStatus);
        // LinuxRuntimeDecision.For reads the same config, so the page's choice reaches what starts
        // the game.
        Assert.Equal(wine, LinuxRuntimeDecision.For(config, _page.Paths).WineBinary);

        page.CustomRuntimePath = wine + "-gone";
        // Once the custom file does not exist, the decision gives some reason other than
        // AsRequested.
        Assert.NotEqual(LinuxRuntimeReason.AsRequested, LinuxRuntimeDecision.For(config, _page.Paths).Reason);
    }

    [AvaloniaFact]
    public async Task AddToMenu_WritesTheDesktopEntry_AndRemembersIt()
    {
        var config = new LauncherConfig();
        var page = _page.Create(config);

        await page.AddToMenuCommand.ExecuteAsync(null);

        // The entry lands under the page's app folder. Its Exec line quotes the path given to
        // LinuxDesktopIntegration.
        var entry = Path.Combine(_page.Root, "app", "applications", "wowlauncher.desktop");
        Assert.Contains("Exec=\"/opt/launcher/WowLauncher\"", File.ReadAllText(entry));
        Assert.True(config.DesktopIntegrationDone);
        Assert.Equal($"The launcher is in the applications menu: {entry}", page.DesktopIntegrationStatus);
        Assert.Equal("Update the menu entry", page.AddToMenuLabel);
    }

    [Fact]
    public async Task ProfileSync_AtSignIn_MergesThisConfigWithTheAccountsProfile()
    {
        using var backend = new BackendStandIn();
        var config = new LauncherConfig
        {
            ProfileSyncEnabled = true,
            Realms = { new RealmEntry { Id = "mine", Name = "Mine", RealmlistAddress = "mine.example", AddedAt = 1 } },
        };
        var page = _page.Create(config, backend: backend.Url);
        // Registering signs in, and the resulting token lets the test write the profile directly
        // as another device.
        await _page.Auth.RegisterAsync(new RegisterRequest("ann", "ann@example.org", "secret", false));
        using var http = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", _page.Auth.CurrentToken) } };
        // Another computer saved its realm first.
        (await http.PutAsync(backend.Url + "profile", new StringContent(
            """{"baseVersion":0,"profile":{"realms":[{"id":"other","name":"Other","realmlistAddress":"other.example","addedAt":1}],"selectedRealmId":"","deletedRealms":[]}}""",
            Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        // The direct PUT from baseVersion 0 made the account's first profile write. The merge at
        // sign-in makes the second, so both the config and the server end at version 2.
        await page.SyncProfileAsync();

        Assert.True(page.IsProfileSyncActive);
        // Order() makes the check independent of the order in which the merge lists realms.
        Assert.Equal(new[] { "mine", "other" }, config.Realms.Select(r => r.Id).Order());
        Assert.Equal(2, config.ProfileVersion);
        var stored = JsonNode.Parse(await http.GetStringAsync(backend.Url + "profile"))!;
        Assert.Equal(2, (int?)stored["version"]);
        Assert.Equal(new[] { "mine", "other" }, stored["profile"]!["realms"]!.AsArray().Select(r => (string?)r!["id"]));
    }

    [Fact]
    public void ReleaseInfo_ShowsTheVersion_AndWhatTheLastCheckFound()
    {
        var log = new UpdateCheckLog(_page.Paths);
        // The log is written before the page is built, so the page finds it on disk when it is
        // created.
        log.RecordReached();
        log.RecordOffered("2.0.0");

        var page = _page.Create(new LauncherConfig());

        // "1.2.3" is the version string Create passes to the page.
        Assert.Equal("Version 1.2.3", page.ReleaseVersion);
        Assert.EndsWith("version 2.0.0 offered.", page.ReleaseDetails);
    }
}
