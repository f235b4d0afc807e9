/*
 * Runs the footer, the Play page and startup end to end against the Python backend: install,
 * update, repair, play, launcher-update notices, resumed and corrupt partial downloads, and pinned
 * file manifests. Each test gets its own backend with a fresh data copy and places a compiled
 * client executable in the served 5875 folder. Its LauncherConfig points at the backend manifest
 * and at a games folder inside the backend's temporary root. LoadedShell builds the shell the way
 * the app does, loads the Play page, then refreshes the footer. InstalledShell also runs the
 * primary action and requires Ready.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using WowLauncher.Localization;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.Startup;
using WowLauncher.ViewModels;
using Xunit;

namespace WowLauncher.Tests;

// The footer and the Play page follow Loc, which the Loc tests switch: run apart from them.
[Collection("Loc")]
public sealed class FooterTests : IDisposable
{
    /// <summary>stubs/wow-client/Wow.cs compiled once with mcs.</summary>
    private static readonly Lazy<string> StandInClient = new(() =>
    {
        // Lazy compiles the client once per test process. Every test copies the result into its
        // own served folder.
        var exe = Path.Combine(Directory.CreateTempSubdirectory("wl-wow-").FullName, "Wow.exe");
        using var mcs = Process.Start("mcs", ["-nologo", "-out:" + exe, Path.Combine(BackendStandIn.Stubs, "wow-client", "Wow.cs")]);
        // The compiler must finish before any test copies the output file.
        mcs.WaitForExit();
        return exe;
    });

    private readonly BackendStandIn _backend = new();
    private readonly AppPaths _paths;
    private readonly LauncherConfig _config;
    private readonly string _server;

    public FooterTests()
    {
        // Launcher paths sit under the backend's Root, so disposing the backend also removes the
        // launcher's files and installs.
        _paths = AppPaths.UnderRoot(Path.Combine(_backend.Root, "app"));
        _config = new LauncherConfig
        {
            ManifestUrl = _backend.Url + "manifest.json",
            PreferredInstallRoot = Path.Combine(_backend.Root, "games"),
            SelectedExpansion = "Classic",
        };
        // These are the files the backend serves for build 5875. Tests edit them here to change
        // what the server offers.
        _server = Path.Combine(_backend.Data, "clients", "5875");
        // The data is a fresh copy in every test, so the target name is free and File.Copy does
        // not throw.
        File.Copy(StandInClient.Value, Path.Combine(_server, "Wow.exe"));
    }

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// Maps a client-relative path into the install folder. For example, "Data/patch.txt" becomes
    /// games/Classic-1.12.1/Data/patch.txt under the backend root.
    /// </summary>
    private string Installed(string path) => Path.Combine(_config.PreferredInstallRoot!, "Classic-1.12.1", path);

    private async Task<MainWindowViewModel> LoadedShell()
    {
        var shell = App.CreateShell(_config, _ => { }, _paths, new ConfigService(_paths));
        await shell.Play.LoadAsync();
        // Refresh runs after LoadAsync so the footer state reflects the loaded manifest and the
        // files on disk.
        shell.Footer.Refresh();
        return shell;
    }

    private async Task<MainWindowViewModel> InstalledShell()
    {
        var shell = await LoadedShell();
        await shell.Footer.PrimaryCommand.ExecuteAsync(null);
        // Later tests start from a finished install; this assert stops them early if the install
        // did not complete.
        Assert.Equal(LauncherState.Ready, shell.Footer.State);
        return shell;
    }

    [AvaloniaFact]
    public async Task FreshFolder_OffersInstall_WhichDownloadsTheClientWithProgress_ThenOffersPlay()
    {
        var shell = await LoadedShell();
        Assert.Equal(LauncherState.NoClient, shell.Footer.State);
        Assert.Equal("Install", shell.Footer.PrimaryLabel);
        var seen = new List<LauncherState>();
        // Every State change is recorded, so the test can check the intermediate states passed
        // during the single command.
        shell.Footer.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FooterViewModel.State)) seen.Add(shell.Footer.State); };

        await shell.Footer.PrimaryCommand.ExecuteAsync(null);

        Assert.Contains(LauncherState.Verifying, seen);
        Assert.Contains(LauncherState.Downloading, seen);
        Assert.Equal(LauncherState.Ready, shell.Footer.State);
        Assert.Equal("Play", shell.Footer.PrimaryLabel);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_server, "Data", "patch.txt")), File.ReadAllBytes(Installed("Data/patch.txt")));
        // A new ConfigService reads the file, which proves the install folder was saved under
        // build 5875 and not only held in memory.
        Assert.Equal(Path.GetDirectoryName(Installed("README.txt")), new ConfigService(_paths).Load().ClientInstalls[5875]);
        Assert.Equal(new[] { "enUS" }, shell.Play.AvailableClientLanguages);
    }

    [AvaloniaFact]
    public async Task ChangedServerFile_OffersUpdate_WhichFetchesOnlyThatFile()
    {
        await InstalledShell();
        // README gets a fixed timestamp. If the update rewrote it, the time would change, so an
        // unchanged time shows only patch.txt was fetched.
        var untouched = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Installed("README.txt"), untouched);
        File.WriteAllText(Path.Combine(_server, "Data", "patch.txt"), "patch, second edition");

        // A fresh shell compares the installed files with the changed server copy again.
        var shell = await LoadedShell();
        Assert.Equal(LauncherState.UpdateAvailable, shell.Footer.State);
        await shell.Footer.PrimaryCommand.ExecuteAsync(null);

        Assert.Equal(LauncherState.Ready, shell.Footer.State);
        Assert.Equal("patch, second edition", File.ReadAllText(Installed("Data/patch.txt")));
        Assert.Equal(untouched, File.GetLastWriteTimeUtc(Installed("README.txt")));
    }

    [AvaloniaFact]
    public async Task Repair_FetchesADamagedFile()
    {
        var shell = await InstalledShell();
        File.WriteAllText(Installed("README.txt"), "damaged");

        // Execute does not wait for the repair, so the test polls the footer detail instead.
        shell.Play.VerifyCommand.Execute(null);

        await PlayPageTests.Until(() => shell.Footer.Detail == "Repair done, files fetched: 1");
        Assert.Equal(File.ReadAllText(Path.Combine(_server, "README.txt")), File.ReadAllText(Installed("README.txt")));
    }

    [AvaloniaFact]
    public async Task Repair_AfterTheServerChangedAFile_FailsOnTheOldFileList_ThenRetryReadsTheManifestAgain()
    {
        var shell = await InstalledShell();
        // The shell keeps the file list it loaded, while the server's copy no longer matches it.
        // Repair is expected to fail, and the retry to read the manifest again.
        File.WriteAllText(Path.Combine(_server, "Data", "patch.txt"), "patch, second edition");

        shell.Play.VerifyCommand.Execute(null);
        await PlayPageTests.Until(() => shell.Footer.State == LauncherState.DownloadError);
        Assert.Equal("Download failed: The file list could not be read.", shell.Footer.Detail);

        await shell.Footer.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal(LauncherState.Ready, shell.Footer.State);
        Assert.Equal("patch, second edition", File.ReadAllText(Installed("Data/patch.txt")));
    }

    [AvaloniaFact]
    public async Task Play_StartsTheClientThroughTheRunner_WithRealmlistAndLocaleWritten()
    {
        // The runtime is set before the shell is built, so Play starts the client through the wine
        // script from the stubs folder.
        _config.LinuxRuntime = "custom";
        _config.LinuxRuntimeCustomPath = Path.Combine(BackendStandIn.Stubs, "wine", "wine");
        var shell = await InstalledShell();

        await shell.Footer.PrimaryCommand.ExecuteAsync(null);

        Assert.Equal("The game was started.", shell.Footer.Detail);
        // The client runs in another process, so started.log may appear after the command returns.
        // Its "dir:" line shows the working directory was the install folder.
        await PlayPageTests.Until(() => File.Exists(Installed("started.log")));
        Assert.Contains("dir: " + Path.GetDirectoryName(Installed("README.txt")), File.ReadAllText(Installed("started.log")));
        Assert.Equal("set realmlist 127.0.0.1:3724\n", File.ReadAllText(Installed("realmlist.wtf")));
        Assert.Contains("SET locale \"enUS\"", File.ReadAllText(Installed("WTF/Config.wtf")));
    }

    [AvaloniaFact]
    public async Task CheckForUpdates_AnnouncesANewerLauncherWithItsDownloadPage()
    {
        var config = Path.Combine(_backend.Data, "config.json");
        // The text replacement raises the served launcher version from 1.0.0 to 99.0. If the
        // string were missing, nothing would change and the assertion would fail.
        File.WriteAllText(config, File.ReadAllText(config).Replace("\"version\": \"1.0.0\"", "\"version\": \"99.0\""));
        var play = (await LoadedShell()).Play;

        await play.CheckForUpdatesCommand.ExecuteAsync(null);

        Assert.Equal("Launcher 99.0 is available: https://example.org/launcher/download", play.LauncherUpdateStatus);
    }

    [Fact]
    public async Task Start_WithANewerLauncherOnTheServer_AnnouncesIt()
    {
        var config = Path.Combine(_backend.Data, "config.json");
        File.WriteAllText(config, File.ReadAllText(config).Replace("\"version\": \"1.0.0\"", "\"version\": \"99.0\""));
        // The startup steps read the config from disk, so it is saved first.
        new ConfigService(_paths).Save(_config);
        var facts = new InitFacts();
        var update = new UpdateService(App.Version, new UnsupportedUpdateSwapStrategy(), new UpdateCheckLog(_paths));
        // The manifest URL is read from facts.Config when a fetch happens, not when the service is
        // built. Fetching therefore depends on facts.Config being set first.
        var steps = LauncherInitSteps.Build(_paths, new ConfigService(_paths), facts, new ManifestService(new HttpClient(), () => facts.Config!.ManifestUrl), update);

        var outcome = await new SplashViewModel("v1").RunAsync(new StartupWork(steps, _ => { }, facts), TestContext.Current.CancellationToken);

        Assert.Equal(StartupOutcome.Completed, outcome);
        Assert.Equal(new LauncherUpdateNotice("99.0", "https://example.org/launcher/download"), update.Notice);
    }

    [Fact]
    public void InstallHint_NamesALauncherFolderThatCannotBeWritten()
    {
        var gate = new InstallEnvironmentGate();
        // README.txt is a file, so a folder under it can never be created or written.
        var blocked = Path.Combine(_server, "README.txt", "launcher");

        // The temporary root is writable, so it gives no findings.
        Assert.Empty(gate.EvaluateSelfUpdateSwap(_backend.Root, _backend.Root));
        var finding = Assert.Single(gate.EvaluateSelfUpdateSwap(blocked, blocked));
        // The formatted message carries the path as an argument, so the user sees which folder is
        // blocked.
        Assert.Contains(blocked, Loc.F(finding.MessageKey, finding.Args.ToArray()));
    }

    [AvaloniaFact]
    public async Task Install_ResumesAPartLeftFromBefore()
    {
        var readme = File.ReadAllBytes(Path.Combine(_server, "README.txt"));
        Directory.CreateDirectory(Installed(""));
        // A .part holding the first 10 bytes: the install must finish the file, and the leftover
        // .part must be gone afterwards.
        File.WriteAllBytes(Installed("README.txt.part"), readme[..10]);

        await InstalledShell();

        Assert.Equal(readme, File.ReadAllBytes(Installed("README.txt")));
        Assert.False(File.Exists(Installed("README.txt.part")));
    }

    [AvaloniaFact]
    public async Task Install_WithADownloadThatFailsItsHash_ReportsTheError_AndRetryFetchesItAgain()
    {
        var readme = File.ReadAllBytes(Path.Combine(_server, "README.txt"));
        Directory.CreateDirectory(Installed(""));
        // A .part as long as the real file but filled with zeros, so the finished file cannot
        // match its hash. The retry is expected to fetch it again in full.
        File.WriteAllBytes(Installed("README.txt.part"), new byte[readme.Length]);
        var shell = await LoadedShell();

        await shell.Footer.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal(LauncherState.DownloadError, shell.Footer.State);
        Assert.StartsWith("Download failed: README.txt:", shell.Footer.Detail);

        await shell.Footer.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal(LauncherState.Ready, shell.Footer.State);
        Assert.Equal(readme, File.ReadAllBytes(Installed("README.txt")));
    }

    [Fact]
    public async Task FileManifest_WhoseBytesDifferFromThePin_IsRefused()
    {
        var manifests = new ManifestService(new HttpClient(), () => _config.ManifestUrl);
        var classic = (await manifests.FetchAsync(TestContext.Current.CancellationToken))!.Expansions[0];

        Assert.NotNull(await manifests.FetchFileManifestAsync(classic.FileManifestUrl, classic.FileManifestSha256, TestContext.Current.CancellationToken));
        // A pin that does not match the served bytes makes FetchFileManifestAsync return null
        // instead of a manifest.
        Assert.Null(await manifests.FetchFileManifestAsync(classic.FileManifestUrl, new string('0', 64), TestContext.Current.CancellationToken));
    }
}
