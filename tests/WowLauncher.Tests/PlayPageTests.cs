/*
 * Drives the play and patch-notes view models of a shell from App.CreateShell against a local
 * BackendStandIn, whose manifest URL goes into the LauncherConfig, and checks NewsService's cache
 * fallback and RealmAddress.Parse. Each test gets a fresh backend with AppPaths under its Root.
 * Every URL the shell opens is added to _opened and never reaches a browser. Until polls for what
 * the page loads in the background after LoadAsync returns, such as artwork.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.ViewModels;
using Xunit;

namespace WowLauncher.Tests;

// The pages follow Loc, which the Loc tests switch: run apart from them.
[Collection("Loc")]
public sealed class PlayPageTests : IDisposable
{
    private readonly BackendStandIn _backend = new();
    private readonly AppPaths _paths;
    private readonly LauncherConfig _config;
    private readonly List<string> _opened = new();

    public PlayPageTests()
    {
        _paths = AppPaths.UnderRoot(Path.Combine(_backend.Root, "app"));
        _config = new LauncherConfig { ManifestUrl = _backend.Url + "manifest.json" };
    }

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// Builds a new shell on each call, with _opened.Add as the URL opener, so tests can check
    /// which links were opened and in what order.
    /// </summary>
    private MainWindowViewModel Shell() => App.CreateShell(_config, _opened.Add, _paths, new ConfigService(_paths));

    /// <summary>
    /// The condition is checked before each 20 ms wait; after 250 waits, about five seconds, a
    /// condition that is still false fails the test.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 250, "timed out");
            await Task.Delay(20);
        }
    }

    [AvaloniaFact]
    public async Task Expansions_ComeFromTheManifest_AndTheChoiceIsRememberedWithItsArtwork()
    {
        var play = Shell().Play;
        await play.LoadAsync();
        Assert.Equal(new[] { "Classic", "Modern" }, play.Expansions.Select(e => e.ShortName));
        await Until(() => play.HeroImage is not null);
        var classic = play.HeroImage;

        play.SelectedExpansion = play.Expansions[1];

        // Needs a non-null image that differs from the first, so an image that was only cleared
        // does not pass. The choice is then read through a fresh ConfigService, which shows it
        // reached the config file.
        await Until(() => play.HeroImage != classic && play.HeroImage is not null);
        Assert.NotNull(play.ExpansionLogoImage);
        Assert.Equal("Modern", new ConfigService(_paths).Load().SelectedExpansion);
    }

    [AvaloniaFact]
    public async Task ServerStatus_IsOnlineWhileTheRealmPortListens_AndOfflineOnceItIsClosed()
    {
        var realm = new TcpListener(IPAddress.Loopback, 0);
        realm.Start();
        var address = $"127.0.0.1:{((IPEndPoint)realm.LocalEndpoint).Port}";
        var config = Path.Combine(_backend.Data, "config.json");
        // Points the realm address in the backend's config.json at this listener, whose port the
        // system picked because 0 was asked for.
        File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:3724", address));
        var play = Shell().Play;

        await play.LoadAsync();
        Assert.True(play.IsServerOnline);
        Assert.Equal(address, play.RealmlistDisplayValue);

        // After the listener stops, LoadAsync probes again, and offline must then be the only
        // status flag set.
        realm.Stop();
        await play.LoadAsync();
        Assert.True(play.IsServerOffline);
        Assert.False(play.IsServerOnline || play.IsServerStatusUnknown);
    }

    [AvaloniaFact]
    public async Task ClientLanguages_AreTheInstalledLocales_AndAChoiceWritesLocaleAndRealmlist()
    {
        var dir = Path.Combine(_backend.Root, "client");
        BackendStandIn.Copy(Path.Combine(_backend.Data, "clients", "42597"), dir);
        _config.ClientInstalls[42597] = dir;
        _config.SelectedExpansion = "Modern";
        var play = Shell().Play;
        await play.LoadAsync();
        Assert.Equal(new[] { "deDE", "enUS" }, play.AvailableClientLanguages);
        Assert.Equal("enUS", play.SelectedClientLanguage);

        // The checks below follow with no await, so the setter itself must write Config.wtf,
        // realmlist.wtf and the saved locale.
        play.SelectedClientLanguage = "deDE";

        Assert.Contains("SET locale \"deDE\"", File.ReadAllText(Path.Combine(dir, "WTF", "Config.wtf")));
        Assert.Equal("set realmlist 127.0.0.1:3724\n", File.ReadAllText(Path.Combine(dir, "realmlist.wtf")));
        Assert.Equal("deDE", new ConfigService(_paths).Load().Locale);
    }

    [AvaloniaFact]
    public async Task News_ShowsOnBothPages_AndOpenReachesTheBrowser()
    {
        var shell = Shell();
        await Task.WhenAll(shell.Play.LoadAsync(), shell.Notes.LoadAsync());
        Assert.False(shell.Notes.IsBusy);
        Assert.Equal(2, shell.Notes.Items.Count);

        shell.Play.Open(shell.Play.LatestNews[0]);
        shell.Notes.OpenCommand.Execute(shell.Notes.Items[1]);

        Assert.Equal(new[] { "https://example.org/news/2", "https://example.org/news/1" }, _opened);
    }

    [Fact]
    public async Task News_WhenTheFeedCannotBeReached_ShowsTheCachedItems()
    {
        var url = _backend.Url + "manifest.json";
        var news = new NewsService(new HttpClient(), () => url, _paths.NewsCacheFilePath);
        await news.GetNewsAsync(ct: TestContext.Current.CancellationToken);
        // The URL delegate reads this variable, so the same service now points at a port with
        // nothing listening. The forced fetch must then fall back to the cache file that the first
        // call wrote.
        url = $"http://127.0.0.1:{BackendStandIn.FreePort()}/manifest.json";

        var items = await news.GetNewsAsync(force: true, ct: TestContext.Current.CancellationToken);

        Assert.Equal("Client files refreshed", items[0].Title);
    }

    [Fact]
    public void RealmAddress_TakesHostsAndBracketedIPv6_WithAPortInRange()
    {
        Assert.Equal(new RealmAddress("[::1]", 3724), RealmAddress.Parse(" [::1]:3724 "));
        Assert.Equal(new RealmAddress("logon.example.org", null), RealmAddress.Parse("logon.example.org"));
        // 70000 is above the largest TCP port, 65535, so the whole parse fails rather than just
        // dropping the port.
        Assert.Null(RealmAddress.Parse("127.0.0.1:70000"));
        Assert.Null(RealmAddress.Parse("two words"));
    }
}
