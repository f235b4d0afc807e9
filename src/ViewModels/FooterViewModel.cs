/*
 * Keeps the main window's footer in step with the expansion selected on the Play page. Refresh
 * works out a LauncherState from whether that client's executable is found and whether its
 * recorded manifest hash matches, and Show turns the state into text, button label, glyph and
 * whether the button is enabled. The primary command acts on the state: install, update, play or
 * retry. RunAsync fetches the file manifest and patches the client folder, then saves the folder
 * and manifest hash to the config, which is what lets the next Refresh report Ready. IsWorking
 * blocks overlapping runs and drops late progress reports.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Patching;
using WowLauncher.Services.Platform;

namespace WowLauncher.ViewModels;

/// <summary>
/// The main window's footer: a status line and the primary action for <see cref="State"/>, or the
/// progress while work runs.
/// </summary>
public sealed partial class FooterViewModel : ViewModelBase
{
    private readonly PlayViewModel _play;
    private readonly LauncherConfig _config;
    private readonly IConfigService _configService;
    private readonly IAppPaths _paths;
    private readonly IManifestService _manifests;
    private readonly ClientPatcher _patcher;
    private readonly IClientService _client;
    /// <summary>Shown instead of the state's own line: an error, or how the last run went.</summary>
    private string _message = "";
    /// <summary>
    /// The route of the last failed run, replayed by the retry in the DownloadError case.
    /// </summary>
    private PatchRoute _failedRoute;

    [ObservableProperty] private LauncherState _state = LauncherState.Initializing;
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private bool _canRunPrimary;
    [ObservableProperty] private string _primaryLabel = "";
    [ObservableProperty] private string _primaryGlyph = "";
    [ObservableProperty] private string _progressMeta = "";

    /// <summary>0 to 100.</summary>
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    [ObservableProperty] private double _progress;

    public FooterViewModel(PlayViewModel play, LauncherConfig config, IConfigService configService, IAppPaths paths,
        IManifestService manifests, ClientPatcher patcher, IClientService client)
    {
        _play = play;
        _config = config;
        _configService = configService;
        _paths = paths;
        _manifests = manifests;
        _patcher = patcher;
        _client = client;
        // Only refreshed while idle, because during a run ShowProgress sets State to Downloading
        // or Verifying and Refresh would overwrite it.
        play.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlayViewModel.SelectedExpansion) && !IsWorking) Refresh();
        };
        // The task is discarded; RunAsync returns at once if a run is already going.
        play.RepairRequested += () => _ = RunAsync(PatchRoute.Repair);
        Show();
    }

    public string ProgressPercent => $"{Progress:F0}%";

    /// <summary>
    /// The state of the selected expansion's client: not there, differing from the manifest it was
    /// last brought in line with, or ready.
    /// </summary>
    public void Refresh(string message = "")
    {
        _message = message;
        var expansion = _play.SelectedExpansion;
        // For example: no expansion and no manifest gives DownloadError; a loaded manifest with no
        // expansions gives Initializing; a missing executable gives NoClient; a build with no
        // recorded hash compares null with the manifest hash and gives UpdateAvailable.
        State = expansion is null ? (_play.Manifest is null ? LauncherState.DownloadError : LauncherState.Initializing)
            : _client.FindWowExeForBuild(expansion.Build, _config.ClientInstalls) is null ? LauncherState.NoClient
            : _config.InstalledClientVersions.GetValueOrDefault(expansion.Build) != expansion.FileManifestSha256 ? LauncherState.UpdateAvailable
            : LauncherState.Ready;
        // DownloadError's own detail line is empty, so this message is what tells the user the
        // manifest is missing.
        if (expansion is null && _play.Manifest is null) _message = Loc.T("Footer_NoManifest");
        Show();
    }

    protected override void OnLauncherLanguageChanged() => Show();

    private void Show()
    {
        Headline = _play.SelectedExpansion?.DisplayName ?? Loc.T("App_WindowTitle");
        (Detail, PrimaryLabel, PrimaryGlyph) = State switch
        {
            LauncherState.NoClient => (Loc.T("Footer_NotInstalled"), Loc.T("Footer_Install"), "⬇"),
            LauncherState.UpdateAvailable => (Loc.T("Footer_UpdateAvailable"), Loc.T("Footer_Update"), "⟳"),
            LauncherState.Ready => (Loc.T("Footer_Ready"), Loc.T("Footer_Play"), "▶"),
            LauncherState.DownloadError => ("", Loc.T("Footer_Retry"), "⟳"),
            LauncherState.Launching => (Loc.T("Footer_Launching"), Loc.T("Footer_Play"), "▶"),
            LauncherState.LaunchFailed => ("", Loc.T("Footer_Play"), "▶"),
            _ => (Loc.T("Footer_Initializing"), Loc.T("Footer_Play"), "▶"),
        };
        // Any pending message replaces the state's default detail line.
        if (_message.Length > 0) Detail = _message;
        // Initializing, Launching, Downloading and Verifying leave the button disabled.
        CanRunPrimary = State is LauncherState.NoClient or LauncherState.UpdateAvailable or LauncherState.Ready
            or LauncherState.DownloadError or LauncherState.LaunchFailed;
    }

    [RelayCommand]
    private async Task PrimaryAsync()
    {
        switch (State)
        {
            case LauncherState.NoClient: await RunAsync(PatchRoute.Install); break;
            case LauncherState.UpdateAvailable: await RunAsync(PatchRoute.Update); break;
            case LauncherState.Ready or LauncherState.LaunchFailed: await PlayAsync(); break;
            // No manifest means the manifest load failed, so the retry only reloads and works out
            // the state again.
            case LauncherState.DownloadError when _play.Manifest is null:
                await _play.LoadAsync();
                Refresh();
                break;
            // A manifest exists, so a patch run failed; reload it and run the same route again.
            case LauncherState.DownloadError:
                await _play.LoadAsync();
                await RunAsync(_failedRoute);
                break;
        }
    }

    /// <summary>
    /// Brings the selected expansion's client in line with its ClientFileManifest: an install goes
    /// to the recorded folder or one under the install folder, and is recorded in
    /// LauncherConfig.ClientInstalls.
    /// </summary>
    public async Task RunAsync(PatchRoute route)
    {
        if (IsWorking || _play.SelectedExpansion is not { } expansion) return;
        // The folder is the recorded install, else one under the preferred root, else the default
        // install folder.
        var dir = _play.InstallDir ?? (_config.PreferredInstallRoot is { Length: > 0 } root
            ? Path.Combine(root, LibraryNames.PackageDir(expansion.Build)) : _paths.ClientInstallDir(expansion.Build));
        // Update and Repair need a recorded folder; only Install may target a new one. Nothing is
        // shown when this returns.
        if (route != PatchRoute.Install && _play.InstallDir is null) return;
        IsWorking = true;
        Progress = 0;
        PatchOutcome outcome;
        try
        {
            // Writability is checked before the manifest is downloaded. If the check gives no
            // problem text, the folder path is shown instead.
            var access = ClientFolderAccess.Check(dir);
            var files = access.Writable ? await _manifests.FetchFileManifestAsync(expansion.FileManifestUrl, expansion.FileManifestSha256) : null;
            outcome = !access.Writable ? PatchOutcome.Failed(route, access.Problem ?? dir)
                : files is null ? PatchOutcome.Failed(route, Loc.T("Footer_NoFileManifest"))
                : await _patcher.PatchAsync(dir, files, route, new Progress<PatchProgress>(ShowProgress));
        }
        finally
        {
            // Cleared even if the fetch or patch throws; the exception then skips the
            // record-keeping below.
            IsWorking = false;
        }
        if (!outcome.Ok)
        {
            _failedRoute = route;
            _message = Loc.F("Footer_DownloadFailed", outcome.ErrorMessage);
            State = LauncherState.DownloadError;
            Show();
            return;
        }
        // Saving the folder and the manifest hash is what makes the next Refresh find the client
        // and report Ready.
        _config.ClientInstalls[expansion.Build] = dir;
        _config.InstalledClientVersions[expansion.Build] = expansion.FileManifestSha256;
        _configService.Save(_config);
        // The install folder may have just been recorded, so the language list is read again.
        _play.ListClientLanguages();
        // Only a repair reports how many files it changed.
        Refresh(route == PatchRoute.Repair ? Loc.F("Footer_Repaired", outcome.FilesChanged) : "");
    }

    private void ShowProgress(PatchProgress p)
    {
        // Reports posted before the run ended may arrive after it.
        if (!IsWorking) return;
        State = p.State == PatchState.Verifying ? LauncherState.Verifying : LauncherState.Downloading;
        // For example, 52428800 of 104857600 bytes gives 50; a total of zero shows 0 rather than
        // dividing by it.
        Progress = p.TotalBytes > 0 ? 100.0 * p.BytesDownloaded / p.TotalBytes : 0;
        Detail = Loc.F(p.State == PatchState.Verifying ? "Footer_Verifying" : "Footer_Downloading", p.CurrentFile);
        // With CountsFiles the two values are file counts; otherwise they are bytes shown in MiB
        // (1048576 bytes), so 157286400 bytes shows as 150.0.
        ProgressMeta = p.CountsFiles ? Loc.F("Footer_Files", p.BytesDownloaded, p.TotalBytes)
            : Loc.F("Footer_Bytes", $"{p.BytesDownloaded / 1048576.0:F1}", $"{p.TotalBytes / 1048576.0:F1}", $"{p.SpeedBytesPerSecond / 1048576.0:F1}");
    }

    /// <summary>Writes realmlist and locale into the client, then starts it.</summary>
    private async Task PlayAsync()
    {
        var exe = _client.FindWowExeForBuild(_play.SelectedExpansion!.Build, _config.ClientInstalls)!;
        State = LauncherState.Launching;
        _message = "";
        Show();
        GameLaunchResult result;
        try
        {
            // The language picked on the Play page wins over the config locale, and the manifest's
            // realm wins over the configured realmlist address.
            _client.ConfigureClient(Path.GetDirectoryName(exe)!, _play.SelectedClientLanguage ?? _config.Locale, _play.Realm?.Value ?? _config.RealmlistAddress);
            result = await _client.LaunchAsync(exe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result = GameLaunchResult.Failed(ex.Message);
        }
        if (result.Ok)
        {
            // Success goes through Refresh, so the state is worked out again from the client on
            // disk.
            Refresh(Loc.T("Footer_Started"));
            return;
        }
        _message = Loc.F("Footer_LaunchFailed", result.Error);
        State = LauncherState.LaunchFailed;
        Show();
    }
}
