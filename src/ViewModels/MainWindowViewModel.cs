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
    [NotifyCanExecuteChangedFor(nameof(ShowPlayCommand), nameof(ShowNotesCommand), nameof(ShowOptionsCommand))]
    [ObservableProperty] private ViewModelBase _currentPage;

    public MainWindowViewModel(LauncherConfig config, string versionText, Action<string> openUrl,
        PlayViewModel play, PatchNotesViewModel notes, SettingsViewModel options, FooterViewModel footer, LoginViewModel? login)
    {
        _config = config;
        _openUrl = openUrl;
        VersionText = versionText;
        Play = play;
        Notes = notes;
        Options = options;
        Footer = footer;
        // The login view, when given, is the home until a sign-in moves on to the Play page.
        _currentPage = (ViewModelBase?)login ?? play;
        if (login != null) login.SignedIn += () => CurrentPage = Play;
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

    [RelayCommand(CanExecute = nameof(IsPastLogin))] private void ShowPlay() => CurrentPage = Play;
    [RelayCommand(CanExecute = nameof(IsPastLogin))] private void ShowNotes() => CurrentPage = Notes;
    [RelayCommand(CanExecute = nameof(IsPastLogin))] private void ShowOptions() => CurrentPage = Options;

    /// <summary>The rail leads nowhere before the sign-in.</summary>
    private bool IsPastLogin() => CurrentPage is not LoginViewModel;

    [RelayCommand] private void OpenForum() => _openUrl(_config.SitePage("forum"));
    [RelayCommand] private void OpenDiscord() => _openUrl(_config.SitePage("discord"));
    [RelayCommand] private void OpenDonate() => _openUrl(_config.SitePage("donate"));
}
