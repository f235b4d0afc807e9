/*
 * Checks a registration form locally, then sends it to the auth service and turns the result into
 * a localized error text or a Registered event. SubmitAsync first asks Problem for the text key of
 * the first field that fails. It calls RegisterAsync, with the username and email trimmed, only
 * when that check leaves ErrorMessage empty. HasError is derived from ErrorMessage and is the one
 * gate both for stopping early and for raising Registered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Services;
using WowLauncher.Startup;

namespace WowLauncher.ViewModels;

/// <summary>
/// The register part of the login view: the fields are checked before the backend is called,
/// and the backend's refusal is shown. A created account is signed in at once.
/// </summary>
public sealed partial class RegisterViewModel : ViewModelBase
{
    private readonly ILauncherAuthService _auth;
    private readonly Func<string> _termsPage;
    private readonly Action<string> _openUrl;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private bool _acceptRules;
    [ObservableProperty] private bool _subscribeNewsletter;
    [NotifyPropertyChangedFor(nameof(HasError))]
    [ObservableProperty] private string _errorMessage = "";

    public RegisterViewModel(ILauncherAuthService auth, Func<string> termsPage, Action<string> openUrl)
    {
        _auth = auth;
        _termsPage = termsPage;
        _openUrl = openUrl;
    }

    public event Action? Registered;

    public bool HasError => ErrorMessage.Length > 0;

    [RelayCommand] private void ReadTerms() => _openUrl(_termsPage());

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // A key from Problem becomes the localized message, while null clears any earlier error so
        // that a corrected form can go through.
        ErrorMessage = Problem() is { } key ? Loc.T(key) : "";
        if (HasError) return;
        var outcome = await _auth.RegisterAsync(
            new RegisterRequest(Username.Trim(), Email.Trim(), Password, SubscribeNewsletter), CancellationToken.None);
        // Only Success leaves the message empty; any kind besides the three named ones is reported
        // as the service being unavailable.
        ErrorMessage = outcome.Kind switch
        {
            AuthResultKind.Success => "",
            AuthResultKind.Rejected => Loc.F("Register_Error_Refused", outcome.Message ?? ""),
            AuthResultKind.Timeout => Loc.T("Login_Error_Timeout"),
            _ => Loc.T("Login_Error_Unavailable"),
        };
        if (!HasError) Registered?.Invoke();
    }

    /// <summary>The text key of the first field that is not as the form asks, or null.</summary>
    private string? Problem()
    {
        // The email needs an @ that is neither first nor last. "a@b" passes (at 1, length 3),
        // while "@b" (at 0), "a@" (at 1, the last index) and a text with no @ (at -1) all fail.
        var at = Email.Trim().IndexOf('@');
        if (Username.Trim().Length == 0) return "Register_Error_Username";
        if (at <= 0 || at == Email.Trim().Length - 1) return "Register_Error_Email";
        // The password is checked untrimmed, unlike the username and email, and the checks run in
        // order so only one error shows at a time.
        if (Password.Length == 0) return "Register_Error_Password";
        if (Password != ConfirmPassword) return "Register_Error_Mismatch";
        return AcceptRules ? null : "Register_Error_Rules";
    }
}
