using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WowLauncher.Localization;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.Startup;

namespace WowLauncher.ViewModels;

/// <summary>The Settings tab: launcher language, game paths and other options.</summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly LauncherConfig _config;
    private readonly IConfigService _configService;
    private readonly IAppPaths _paths;
    private readonly string _version;
    private readonly IFolderPickerService _picker;
    private readonly IClipboardService _clipboard;
    private readonly IDisplayResolution _display;
    private readonly IDesktopIntegrationService _desktop;
    private readonly IUpdateCheckLog _updateLog;
    private readonly IProblemReportSender _reportSender;
    private readonly ILauncherAuthService _auth;
    private readonly IProfileSyncService _profileSync;
    private readonly Func<ProblemReportViewModel, Task> _showReport;
    private readonly Action<string> _open;
    private readonly Func<int?> _selectedBuild;
    private readonly string _home;
    private readonly IdentityScrubber _scrubber;

    [NotifyPropertyChangedFor(nameof(HasNotice))]
    [ObservableProperty] private string _notice = "";

    [ObservableProperty] private LauncherLanguageChoice? _selectedLanguage;
    [ObservableProperty] private string _wowPath = "";
    [ObservableProperty] private string _installFolder = "";

    [ObservableProperty] private bool _showLocateClientSection;
    [ObservableProperty] private bool _needsClientLocation;

    [ObservableProperty] private bool _showResetVideo;
    [NotifyPropertyChangedFor(nameof(HasResetVideoStatus))]
    [ObservableProperty] private string _resetVideoStatus = "";

    [ObservableProperty] private bool _showRuntimeSection;
    [ObservableProperty] private string? _selectedRuntime;
    [ObservableProperty] private string _customRuntimePath = "";
    [ObservableProperty] private bool _isCustomRuntime;
    [ObservableProperty] private string _runtimeStatus = "";

    [ObservableProperty] private bool _profileSyncEnabled;
    [ObservableProperty] private bool _isProfileSyncActive;

    /// <summary>The settings-sync panel; null while there is none.</summary>
    [ObservableProperty] private SettingsSyncViewModel? _sync;

    [ObservableProperty] private bool _showDesktopIntegration;
    [ObservableProperty] private string _addToMenuLabel = "";
    [NotifyPropertyChangedFor(nameof(HasDesktopIntegrationStatus))]
    [ObservableProperty] private string _desktopIntegrationStatus = "";

    [ObservableProperty] private bool _showReleaseInfo;
    [ObservableProperty] private string _releaseVersion = "";

    [ObservableProperty] private bool _showTroubleshooting;
    [NotifyPropertyChangedFor(nameof(HasTroubleshootingStatus))]
    [ObservableProperty] private string _troubleshootingStatus = "";

    [NotifyPropertyChangedFor(nameof(HasStartReport))]
    [ObservableProperty] private string _startReport = "";
    [NotifyPropertyChangedFor(nameof(HasStartReportCopyStatus))]
    [ObservableProperty] private string _startReportCopyStatus = "";

    /// <param name="home">The user's home folder: scrubbed from reports, and where the support package goes.</param>
    /// <param name="open">Opens a folder or a page (Browser.Open).</param>
    /// <param name="selectedBuild">The build of the expansion chosen on the Play page; null while none is.</param>
    /// <param name="startReport">The reports of this start's steps.</param>
    public SettingsViewModel(LauncherConfig config, IConfigService configService, IAppPaths paths, string home, string version,
        IFolderPickerService picker, IClipboardService clipboard, IDisplayResolution display,
        IDesktopIntegrationService desktop, IUpdateCheckLog updateLog, IProblemReportSender reportSender,
        ILauncherAuthService auth, IProfileSyncService profileSync, Func<ProblemReportViewModel, Task> showReport, Action<string> open, Func<int?> selectedBuild,
        IReadOnlyList<InitStepReport> startReport)
    {
        _config = config;
        _configService = configService;
        _paths = paths;
        _home = home;
        _scrubber = new IdentityScrubber(home, Environment.UserName);
        _version = version;
        _picker = picker;
        _clipboard = clipboard;
        _display = display;
        _desktop = desktop;
        _updateLog = updateLog;
        _reportSender = reportSender;
        _auth = auth;
        _profileSync = profileSync;
        _showReport = showReport;
        _open = open;
        _selectedBuild = selectedBuild;

        SelectedLanguage = Languages.FirstOrDefault(l => l.Code == config.LauncherLanguage) ?? Languages[0];
        WowPath = config.WowExecutablePath;
        InstallFolder = config.PreferredInstallRoot ?? "";
        ShowLocateClientSection = true;
        ShowRuntimeSection = OperatingSystem.IsLinux();
        CustomRuntimePath = config.LinuxRuntimeCustomPath;
        ProfileSyncEnabled = config.ProfileSyncEnabled;
        IsProfileSyncActive = ProfileSyncEnabled && auth.IsLoggedIn;
        ShowDesktopIntegration = desktop.IsSupported;
        ShowReleaseInfo = true;
        ShowTroubleshooting = true;
        StartReport = string.Join("\n", startReport.Select(r => $"{r.State,-6} {r.Key}: {r.Detail}"));
        OnLauncherLanguageChanged();
        UpdateClientState();
    }

    public IReadOnlyList<LauncherLanguageChoice> Languages => LauncherLanguageChoice.All;
    public ObservableCollection<string> RuntimeChoices { get; } = new();

    public bool HasNotice => Notice.Length > 0;
    public bool HasResetVideoStatus => ResetVideoStatus.Length > 0;
    public bool HasDesktopIntegrationStatus => DesktopIntegrationStatus.Length > 0;
    public bool HasTroubleshootingStatus => TroubleshootingStatus.Length > 0;
    public bool HasStartReport => StartReport.Length > 0;
    public bool HasStartReportCopyStatus => StartReportCopyStatus.Length > 0;

    /// <summary>Texts made here follow a language switch; the runtime list keeps its choice.</summary>
    protected override void OnLauncherLanguageChanged()
    {
        var kind = LinuxRuntimeDecision.Kind(_config.LinuxRuntime);
        RuntimeChoices.Clear();
        foreach (var choice in Enum.GetValues<LinuxRuntimeKind>()) RuntimeChoices.Add(Loc.T("Settings_Runtime_" + choice));
        SelectedRuntime = RuntimeChoices[(int)kind];
        UpdateRuntimeStatus();
        AddToMenuLabel = Loc.T(_config.DesktopIntegrationDone ? "Settings_AddToMenu_Again" : "Settings_AddToMenu");
        ReleaseVersion = Loc.F("Settings_Release_Version", _version);
    }

    /// <summary>What the last update check found; read anew each time the page is shown.</summary>
    public string ReleaseDetails => _updateLog.LastSuccess is not { } checkedAt ? Loc.T("Settings_Release_NeverChecked")
        : _updateLog.LastOffered.Length == 0 ? Loc.F("Settings_Release_NothingOffered", checkedAt.LocalDateTime)
        : Loc.F("Settings_Release_Offered", checkedAt.LocalDateTime, _updateLog.LastOffered);

    /// <summary>Writes the config; the notice says so when it did not reach the disk.</summary>
    private void Save()
    {
        _configService.Save(_config);
        Notice = _configService.LastSaveSucceeded ? "" : Loc.T("Settings_Notice_NotSaved");
    }

    /// <summary>"Same as the game" speaks the language of the game locale.</summary>
    partial void OnSelectedLanguageChanged(LauncherLanguageChoice? value)
    {
        if (value is null || value.Code == _config.LauncherLanguage) return;
        _config.LauncherLanguage = value.Code;
        Save();
        Loc.Current = value.Code.Length > 0 ? value.Code : _config.Locale;
    }

    partial void OnWowPathChanged(string value)
    {
        if (value == _config.WowExecutablePath) return;
        _config.WowExecutablePath = value;
        Save();
        UpdateClientState();
    }

    /// <summary>A folder is taken only when the launcher can write there (ClientFolderAccess); else the old one stays.</summary>
    partial void OnInstallFolderChanged(string value)
    {
        if (value == (_config.PreferredInstallRoot ?? "")) return;
        if (value.Length > 0 && ClientFolderAccess.Check(value) is { Writable: false } refused)
        {
            Notice = Loc.F("Settings_InstallFolder_Refused", value, refused.Problem);
            // A binding ignores what its own write changes back, so the old folder is put back once the write is over.
            Dispatcher.UIThread.Post(() => InstallFolder = _config.PreferredInstallRoot ?? "");
            return;
        }
        _config.PreferredInstallRoot = value.Length > 0 ? value : null;
        Save();
    }

    [RelayCommand]
    private async Task BrowseInstallFolder()
    {
        if (await _picker.PickFolderAsync(Loc.T("Settings_InstallFolder_Browse_A11y"), InstallFolder) is { } folder)
            InstallFolder = folder;
    }

    /// <summary>
    /// The client folder the page works on: the selected build's install, else the folder of the
    /// game executable path, else any recorded install holding a client.
    /// </summary>
    private string? ClientDirectory()
    {
        if (_selectedBuild() is { } build)
            return _config.ClientInstalls.TryGetValue(build, out var dir) && ClientVersion.FindExe(dir) is not null ? dir : null;
        if (Path.IsPathRooted(_config.WowExecutablePath) && File.Exists(_config.WowExecutablePath))
            return Path.GetDirectoryName(_config.WowExecutablePath);
        return _config.ClientInstalls.Values.FirstOrDefault(dir => ClientVersion.FindExe(dir) is not null);
    }

    /// <summary>A client folder was recorded in LauncherConfig.ClientInstalls.</summary>
    public event Action? ClientLocated;

    /// <summary>Also told when the footer's state changes.</summary>
    public void UpdateClientState()
    {
        NeedsClientLocation = ClientDirectory() is null;
        ShowResetVideo = !NeedsClientLocation;
    }

    /// <summary>A folder holding the client: its build is read from the executable and the install recorded.</summary>
    [RelayCommand]
    private async Task LocateClient()
    {
        if (await _picker.PickFolderAsync(Loc.T("Play_Locate_A11y")) is not { } folder) return;
        if (ClientVersion.DetectBuild(folder) is not { } build)
        {
            Notice = Loc.F("Settings_LocateClient_NoBuild", folder);
            return;
        }
        _config.ClientInstalls[build] = folder;
        Save();
        UpdateClientState();
        ClientLocated?.Invoke();
    }

    [RelayCommand]
    private void ResetVideo()
    {
        if (ClientDirectory() is not { } dir)
        {
            ResetVideoStatus = Loc.T("Settings_LocateClient_Hint");
            return;
        }
        var result = VideoReset.Apply(dir, _display.Current());
        ResetVideoStatus = result.Decision is { } decision ? decision.Reason : Loc.F("Settings_ResetVideo_Failed", result.Error);
    }

    partial void OnSelectedRuntimeChanged(string? value)
    {
        // The list empties for a moment while the language switches.
        var index = value is null ? -1 : RuntimeChoices.IndexOf(value);
        if (index < 0) return;
        var kind = (LinuxRuntimeKind)index;
        IsCustomRuntime = kind == LinuxRuntimeKind.Custom;
        if (LinuxRuntimeDecision.Setting(kind) == LinuxRuntimeDecision.Setting(LinuxRuntimeDecision.Kind(_config.LinuxRuntime))) return;
        _config.LinuxRuntime = LinuxRuntimeDecision.Setting(kind);
        Save();
        UpdateRuntimeStatus();
    }

    partial void OnCustomRuntimePathChanged(string value)
    {
        if (value == _config.LinuxRuntimeCustomPath) return;
        _config.LinuxRuntimeCustomPath = value;
        Save();
        UpdateRuntimeStatus();
    }

    /// <summary>Which runtime Play would use, and whether it is there.</summary>
    private void UpdateRuntimeStatus()
    {
        var inUse = LinuxRuntimeDecision.For(_config, _paths).InUse();
        RuntimeStatus = inUse.Source == LinuxRuntimeSource.None
            ? Loc.T("Settings_Runtime_Status_NothingFound")
            : Loc.F(inUse.Wine.Reason switch
            {
                LinuxRuntimeReason.WineGeMissing => "Settings_Runtime_Status_WineGeMissing",
                LinuxRuntimeReason.CustomMissing => "Settings_Runtime_Status_CustomMissing",
                _ => "Settings_Runtime_Status_Uses",
            }, inUse.Wine.WineBinary);
    }

    partial void OnProfileSyncEnabledChanged(bool value)
    {
        if (value == _config.ProfileSyncEnabled) return;
        _config.ProfileSyncEnabled = value;
        Save();
        _ = SyncProfileAsync();
    }

    /// <summary>
    /// While profile sync is on and the launcher signed in, the profile is synced with the
    /// account: when it is switched on, and at sign-in.
    /// </summary>
    public async Task SyncProfileAsync()
    {
        IsProfileSyncActive = ProfileSyncEnabled && _auth.IsLoggedIn;
        if (!IsProfileSyncActive) return;
        Log.Information("Profile sync: {Outcome}", await _profileSync.SyncAsync());
        IsProfileSyncActive = ProfileSyncEnabled && _auth.IsLoggedIn;
    }

    [RelayCommand]
    private async Task AddToMenu()
    {
        var result = await _desktop.InstallAsync();
        if (result.Outcome is DesktopIntegrationOutcome.Installed or DesktopIntegrationOutcome.AlreadyInstalled)
        {
            _config.DesktopIntegrationDone = true;
            Save();
            AddToMenuLabel = Loc.T("Settings_AddToMenu_Again");
            DesktopIntegrationStatus = Loc.F("Settings_DesktopIntegration_Done", result.Detail);
        }
        else
        {
            DesktopIntegrationStatus = Loc.F("Settings_DesktopIntegration_Failed", result.Detail);
        }
    }

    private string Scrub(string text) => _scrubber.Scrub(text, _config.LastAccountName);

    /// <summary>Written to the desktop folder when the home has one, else to the home folder.</summary>
    [RelayCommand]
    private void CreateSupportPackage()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var target = Directory.Exists(desktop) && desktop.StartsWith(_home, StringComparison.Ordinal) ? desktop : _home;
        try
        {
            TroubleshootingStatus = Loc.F("Settings_SupportPackage_Done", SupportPackage.Create(_paths, Scrub, StartReport, target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TroubleshootingStatus = Loc.F("Settings_SupportPackage_Failed", ex.Message);
        }
    }

    /// <summary>The report carries the version, the system, the start report and the end of the log.</summary>
    [RelayCommand]
    private Task ReportProblem() => _showReport(new ProblemReportViewModel(_reportSender, Scrub,
        $"Launcher {_version} on {System.Runtime.InteropServices.RuntimeInformation.OSDescription}\n\n{StartReport}\n\n{SupportPackage.LogTail(_paths, 50)}"));

    [RelayCommand]
    private void OpenLogFolder()
    {
        Directory.CreateDirectory(_paths.LogDir);
        _open(_paths.LogDir);
    }

    [RelayCommand]
    private async Task CopyStartReport() =>
        StartReportCopyStatus = Loc.T(await _clipboard.SetTextAsync(StartReport) ? "Settings_StartReport_Copied" : "Settings_StartReport_NotCopied");
}
