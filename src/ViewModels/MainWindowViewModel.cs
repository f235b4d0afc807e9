using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Models;

namespace WowLauncher.ViewModels;

/// <summary>
/// The shell: title and version, the navigation rail with its active mark, the page shown in
/// CurrentPage, the site links and the footer.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly LauncherConfig _config;
    private readonly Action<string> _openUrl;

    [NotifyPropertyChangedFor(nameof(IsPlayActive), nameof(IsNotesActive), nameof(IsOptionsActive))]
    [ObservableProperty] private ViewModelBase _currentPage;

    public MainWindowViewModel(LauncherConfig config, string versionText, Action<string> openUrl,
        PlayViewModel play, PatchNotesViewModel notes, SettingsViewModel options, FooterViewModel footer)
    {
        _config = config;
        _openUrl = openUrl;
        VersionText = versionText;
        Play = play;
        Notes = notes;
        Options = options;
        Footer = footer;
        _currentPage = play;
    }

    public PlayViewModel Play { get; }
    public PatchNotesViewModel Notes { get; }
    public SettingsViewModel Options { get; }
    public FooterViewModel Footer { get; }

    public string TitleText => Loc.T("App_WindowTitle");
    public string VersionText { get; }

    public bool IsPlayActive => CurrentPage == Play;
    public bool IsNotesActive => CurrentPage == Notes;
    public bool IsOptionsActive => CurrentPage == Options;

    [RelayCommand] private void ShowPlay() => CurrentPage = Play;
    [RelayCommand] private void ShowNotes() => CurrentPage = Notes;
    [RelayCommand] private void ShowOptions() => CurrentPage = Options;

    [RelayCommand] private void OpenForum() => _openUrl(SitePage("forum"));
    [RelayCommand] private void OpenDiscord() => _openUrl(SitePage("discord"));
    [RelayCommand] private void OpenDonate() => _openUrl(SitePage("donate"));

    /// <summary>A page under LauncherConfig.SiteBaseUrl, read at click time.</summary>
    private string SitePage(string page) => _config.SiteBaseUrl.TrimEnd('/') + "/" + page;
}
