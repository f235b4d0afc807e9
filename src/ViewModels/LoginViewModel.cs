/*
 * Signs the user in through the auth gateway and, when asked, saves the trimmed account name for
 * the next start. The config is loaded again from the config service at each use instead of being
 * kept. The Register part is a child view model, and a completed registration raises the same
 * SignedIn event as a sign-in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Services;
using WowLauncher.Startup;

namespace WowLauncher.ViewModels;

/// <summary>
/// The login view: sign in (remembering the account name when asked), the forgotten-password
/// page, and the Register part. SignedIn tells the shell to move on to the Play page.
/// </summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthGateway _gateway;
    private readonly IConfigService _config;
    private readonly Action<string> _openUrl;

    [ObservableProperty] private bool _isRegistering;
    [ObservableProperty] private string _username;
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _rememberUsername;
    [NotifyPropertyChangedFor(nameof(HasError))]
    [ObservableProperty] private string _errorMessage = "";

    public LoginViewModel(IAuthGateway gateway, ILauncherAuthService auth, IConfigService config, Action<string> openUrl)
    {
        _gateway = gateway;
        _config = config;
        _openUrl = openUrl;
        _username = config.Load().LastAccountName;
        // The remember box starts ticked only when a name was saved before.
        _rememberUsername = _username.Length > 0;
        // The terms page address is read from a fresh config each time it is asked for.
        Register = new RegisterViewModel(auth, () => config.Load().SitePage("terms"), openUrl);
        Register.Registered += () => SignedIn?.Invoke();
    }

    public event Action? SignedIn;

    public RegisterViewModel Register { get; }

    public bool HasError => ErrorMessage.Length > 0;

    [RelayCommand]
    private async Task SignInAsync()
    {
        ErrorMessage = "";
        // The name is trimmed but the password is sent exactly as typed.
        var result = await _gateway.SignInAsync(Username.Trim(), Password, CancellationToken.None);
        if (result.Kind != AuthResultKind.Success)
        {
            ErrorMessage = result.Message ?? "";
            return;
        }
        var cfg = _config.Load();
        // Unticking the box erases the saved name on the next successful sign-in.
        cfg.LastAccountName = RememberUsername ? Username.Trim() : "";
        _config.Save(cfg);
        // The password is cleared only after success and before the shell moves on.
        Password = "";
        SignedIn?.Invoke();
    }

    [RelayCommand] private void ForgotPassword() => _openUrl(_config.Load().SitePage("forgot-password"));
    [RelayCommand] private void ShowRegister() => IsRegistering = true;
    [RelayCommand] private void BackToSignIn() => IsRegistering = false;
}
