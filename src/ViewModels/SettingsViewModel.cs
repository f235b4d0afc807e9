using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Models;

namespace WowLauncher.ViewModels;

/// <summary>The Settings tab: launcher language, game paths and other options.</summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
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
    [ObservableProperty] private string _releaseDetails = "";

    [ObservableProperty] private bool _showTroubleshooting;
    [NotifyPropertyChangedFor(nameof(HasTroubleshootingStatus))]
    [ObservableProperty] private string _troubleshootingStatus = "";

    [NotifyPropertyChangedFor(nameof(HasStartReport))]
    [ObservableProperty] private string _startReport = "";
    [NotifyPropertyChangedFor(nameof(HasStartReportCopyStatus))]
    [ObservableProperty] private string _startReportCopyStatus = "";

    public IReadOnlyList<LauncherLanguageChoice> Languages => LauncherLanguageChoice.All;
    public ObservableCollection<string> RuntimeChoices { get; } = new();

    public bool HasNotice => Notice.Length > 0;
    public bool HasResetVideoStatus => ResetVideoStatus.Length > 0;
    public bool HasDesktopIntegrationStatus => DesktopIntegrationStatus.Length > 0;
    public bool HasTroubleshootingStatus => TroubleshootingStatus.Length > 0;
    public bool HasStartReport => StartReport.Length > 0;
    public bool HasStartReportCopyStatus => StartReportCopyStatus.Length > 0;

    [RelayCommand] private void BrowseInstallFolder() { }
    [RelayCommand] private void LocateClient() { }
    [RelayCommand] private void ResetVideo() { }
    [RelayCommand] private void AddToMenu() { }
    [RelayCommand] private void CreateSupportPackage() { }
    [RelayCommand] private void ReportProblem() { }
    [RelayCommand] private void OpenLogFolder() { }
    [RelayCommand] private void CopyStartReport() { }
}
