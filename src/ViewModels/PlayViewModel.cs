using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Models;

namespace WowLauncher.ViewModels;

/// <summary>
/// The Play page: expansion choice with its artwork, server status, client language, realmlist,
/// launcher update status, install hint and the latest news.
/// </summary>
public sealed partial class PlayViewModel : ViewModelBase
{
    private readonly Action<string> _openUrl;

    [ObservableProperty] private Bitmap? _heroImage;
    [ObservableProperty] private Bitmap? _expansionLogoImage;
    [ObservableProperty] private Expansion? _selectedExpansion;
    [ObservableProperty] private bool _isServerOnline;
    [ObservableProperty] private bool _isServerOffline;
    [ObservableProperty] private bool _isServerStatusUnknown = true;
    [ObservableProperty] private string _serverStatusText = "";
    [ObservableProperty] private string? _selectedClientLanguage;
    [ObservableProperty] private string _realmlistDisplayValue = "";

    [NotifyPropertyChangedFor(nameof(HasLauncherUpdateStatus))]
    [ObservableProperty] private string _launcherUpdateStatus = "";

    [NotifyPropertyChangedFor(nameof(HasInstallEnvironmentHint))]
    [ObservableProperty] private string _installEnvironmentHint = "";

    public PlayViewModel(Action<string> openUrl)
    {
        _openUrl = openUrl;
    }

    public ObservableCollection<Expansion> Expansions { get; } = new();
    public ObservableCollection<string> AvailableClientLanguages { get; } = new();
    public ObservableCollection<NewsItem> LatestNews { get; } = new();

    public bool HasLauncherUpdateStatus => LauncherUpdateStatus.Length > 0;
    public bool HasInstallEnvironmentHint => InstallEnvironmentHint.Length > 0;

    [RelayCommand]
    private void Verify()
    {
    }

    [RelayCommand]
    private void CheckForUpdates()
    {
    }

    /// <summary>Opens a news entry's page.</summary>
    public void Open(NewsItem item) => _openUrl(item.Url);
}
