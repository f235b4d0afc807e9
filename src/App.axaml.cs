using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Serilog;
using WowLauncher.Localization;
using WowLauncher.Services;
using WowLauncher.Services.Patching;
using WowLauncher.Services.Platform;
using WowLauncher.Services.SettingsSync;
using WowLauncher.Startup;
using WowLauncher.ViewModels;
using WowLauncher.Views;

namespace WowLauncher;

/// <summary>
/// The composition root: the services are created here and handed to the view models; the start
/// runs in the splash, then the main window opens.
/// </summary>
public partial class App : Application
{
    private readonly IAppPaths _paths;

    public App() : this(AppPaths.ForCurrentOs())
    {
    }

    public App(IAppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>The launcher's version as the splash and the rail show it.</summary>
    public static string Version { get; } =
        typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(App).Assembly.GetName().Version?.ToString(3) ?? "";

    public static string VersionText => "v" + Version;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var config = new ConfigService(_paths);
            // The language is set before any window, so the splash already speaks it.
            var settings = config.Load();
            Loc.Current = settings.LauncherLanguage.Length > 0 ? settings.LauncherLanguage : settings.Locale;

            var splashModel = new SplashViewModel(VersionText);
            var splash = new SplashWindow { DataContext = splashModel };
            desktop.MainWindow = splash;
            _ = StartAsync(desktop, splash, splashModel, config);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, Window splash,
        SplashViewModel splashModel, IConfigService config)
    {
        var facts = new InitFacts();
        var update = new UpdateService(Version, new UnsupportedUpdateSwapStrategy(), new UpdateCheckLog(_paths));
        var manifests = new ManifestService(Http, () => config.Load().ManifestUrl);
        var work = new StartupWork(LauncherInitSteps.Build(_paths, config, facts, manifests, update),
            text => Dispatcher.UIThread.Post(() => splashModel.StatusText = text), facts);
        var outcome = await splashModel.RunAsync(work, CancellationToken.None);
        Log.Information("Start finished: {Outcome}", outcome);
        if (outcome is StartupOutcome.LauncherUpdate or StartupOutcome.Cancelled)
        {
            desktop.Shutdown();
            return;
        }

        var auth = new LauncherAuthService(new TokenStore(_paths), Http, () => config.Load().AccountApiBaseUrl);
        // A stored session whose access token ran out is renewed before the home is chosen.
        await auth.RefreshAsync();
        var shell = CreateShell(config.Load(), Browser.Open, _paths, config, update, auth, work.Reports);
        var main = new MainWindow { DataContext = shell };
        main.UseCloseChoice(new ClosePreferenceService(config), new ShellWindowController());
        desktop.MainWindow = main;
        main.Show();
        splash.Close();
        await Task.WhenAll(shell.Play.LoadAsync(), shell.Notes.LoadAsync());
        shell.Footer.Refresh();
    }

    private static readonly HttpClient Http = new() { Timeout = LauncherInitSteps.NetworkBudget };

    /// <summary>The main window's view model and its pages; the update and auth services default to new ones over the paths.</summary>
    public static MainWindowViewModel CreateShell(Models.LauncherConfig config, Action<string> openUrl,
        IAppPaths paths, IConfigService configService, UpdateService? update = null, LauncherAuthService? auth = null,
        IReadOnlyList<InitStepReport>? startReport = null)
    {
        auth ??= new LauncherAuthService(new TokenStore(paths), Http, () => config.AccountApiBaseUrl);
        var manifests = new ManifestService(Http, () => config.ManifestUrl);
        var news = new NewsService(Http, () => config.ManifestUrl, paths.NewsCacheFilePath);
        var client = new ClientService(() => LinuxRuntimeDecision.For(config, paths).WineBinary, () => WineOptions.ForShareDir(paths.ShareDir).PrefixPath);
        var play = new PlayViewModel(openUrl, config, configService, manifests, news, new LanguagePackService(), client, Http,
            update ?? new UpdateService(Version, new UnsupportedUpdateSwapStrategy(), new UpdateCheckLog(paths)),
            new InstallEnvironmentGate(), AppContext.BaseDirectory);
        var window = new MainWindowServices();
        var options = new SettingsViewModel(config, configService, paths,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Version, window, window, window,
            new LinuxDesktopIntegration(paths), new UpdateCheckLog(paths),
            new HttpProblemReportSender(Http, () => config.AccountApiBaseUrl),
            auth, new ProfileSyncService(config, configService, auth, Http, () => config.AccountApiBaseUrl), window.ShowProblemReport, openUrl,
            () => play.SelectedExpansion?.Build, startReport ?? [])
        {
            Sync = new SettingsSyncViewModel(CreateSettingsSync(paths, configService, auth), configService),
        };
        var footer = new FooterViewModel(play, config, configService, paths, manifests, new ClientPatcher(Http), client);
        // A client located on the Options page, installed by the footer or of another expansion changes both.
        options.ClientLocated += () => footer.Refresh();
        footer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FooterViewModel.State)) options.UpdateClientState();
        };
        // LoginShellFlag chooses the home: the login view, unless the classic start is chosen
        // or a stored session is still valid.
        var login = LoginShellFlag.IsEnabled(config) && !auth.HasStoredSession
            ? new LoginViewModel(auth, auth, configService, openUrl) : null;
        // The profile syncs at sign-in, or now with a stored session.
        if (login != null) login.SignedIn += () => _ = options.SyncProfileAsync();
        else _ = options.SyncProfileAsync();
        return new(config, VersionText, openUrl, play,
            new PatchNotesViewModel(openUrl, news),
            options,
            footer,
            login);
    }

    /// <summary>
    /// Settings sync against {AccountApiBaseUrl}/sync, with the signed-in session of the auth service;
    /// a loopback http address is refused unless HttpSettingsSyncClient.DevLoopbackVariable is 1.
    /// </summary>
    public static SettingsSyncService CreateSettingsSync(IAppPaths paths, IConfigService config, ILauncherAuthService auth)
    {
        string SyncBase() => config.Load().AccountApiBaseUrl.TrimEnd('/') + "/sync";
        return new SettingsSyncService(new HttpSettingsSyncClient(Http, SyncBase, Version, Log.Logger),
            config, auth, new GameProcessDetector(),
            new PendingSyncStore(Path.Combine(paths.StateDir, "settings-sync-pending.json"), Log.Logger),
            SyncBase, Version, Log.Logger);
    }
}
