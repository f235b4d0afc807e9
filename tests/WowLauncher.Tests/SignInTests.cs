/*
 * Runs the shell's login and registration pages against a local BackendStandIn, seeding accounts
 * with CreateAccount, which posts straight to auth/register. Start builds a shell from the config
 * as it is currently saved, so a later Start sees what an earlier one persisted. A
 * LauncherAuthService over the same TokenStore finds the stored session. Without a session, the
 * shell opens on the login page; a successful sign-in or registration switches it to Play.
 */
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.ViewModels;
using Xunit;

namespace WowLauncher.Tests;

// The error texts are checked in English.
[Collection("Loc")]
public sealed class SignInTests : IDisposable
{
    private readonly BackendStandIn _backend = new();
    private readonly AppPaths _paths = AppPaths.UnderRoot(Directory.CreateTempSubdirectory("wl-signin-").FullName);
    private readonly ConfigService _config;

    public SignInTests()
    {
        _config = new ConfigService(_paths);
    }

    public void Dispose()
    {
        _backend.Dispose();
        Directory.Delete(Path.GetDirectoryName(_paths.ConfigDir)!, recursive: true);
    }

    private MainWindowViewModel Start(string apiBase) => Start(new LauncherAuthService(new TokenStore(_paths), new HttpClient(), () => apiBase));

    private MainWindowViewModel Start(LauncherAuthService auth) =>
        App.CreateShell(_config.Load(), _ => { }, _paths, _config, auth: auth);

    private async Task CreateAccount(string name, string password)
    {
        using var http = new HttpClient();
        // The JSON is built by hand, so names and passwords must contain no quotes or backslashes.
        var body = $"{{\"username\":\"{name}\",\"email\":\"{name}@x.org\",\"password\":\"{password}\"}}";
        (await http.PostAsync(_backend.Url + "auth/register", new StringContent(body))).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task LoginIsHome_WrongPasswordRefused_RightOneLandsOnPlay_SessionSkipsItUntilSignOut()
    {
        await CreateAccount("Alice", "pw1");
        var shell = Start(_backend.Url);
        var login = Assert.IsType<LoginViewModel>(shell.CurrentPage);
        Assert.False(shell.ShowPlayCommand.CanExecute(null));

        // The account was created with a capital letter and is signed into in lower case, so the
        // backend matches names without regard to case.
        login.Username = "alice";
        login.Password = "wrong";
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Wrong account name or password.", login.ErrorMessage);
        Assert.Same(login, shell.CurrentPage);

        login.Password = "pw1";
        login.RememberUsername = true;
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Same(shell.Play, shell.CurrentPage);
        // A later save from the shell keeps the remembered name.
        shell.Options.WowPath = "/games/wow/Wow.exe";

        var next = new LauncherAuthService(new TokenStore(_paths), new HttpClient(), () => _backend.Url);
        Assert.Equal("Alice", next.CurrentAccount);
        Assert.IsType<PlayViewModel>(Start(next).CurrentPage);
        next.Logout();
        // With the session gone, the login page comes back prefilled with the name as it was typed
        // at sign-in, not with the account's stored spelling.
        Assert.Equal("alice", Assert.IsType<LoginViewModel>(Start(_backend.Url).CurrentPage).Username);
    }

    [Fact]
    public async Task Register_MismatchRefusedBeforeAnyCall_ValidOneCreatesTheAccountAndSignsIn()
    {
        var shell = Start(_backend.Url);
        var login = Assert.IsType<LoginViewModel>(shell.CurrentPage);
        login.ShowRegisterCommand.Execute(null);
        var form = login.Register;
        (form.Username, form.Email, form.Password, form.ConfirmPassword, form.AcceptRules) = ("Bob", "bob@x.org", "pw2", "pw3", true);

        await form.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("The passwords do not match.", form.ErrorMessage);
        // No accounts file on the backend shows that the mismatch was refused before any request
        // was sent.
        Assert.False(File.Exists(Path.Combine(_backend.Data, "state", "accounts.json")));

        form.ConfirmPassword = "pw2";
        await form.SubmitCommand.ExecuteAsync(null);
        Assert.Same(shell.Play, shell.CurrentPage);
        // A new auth service over the same TokenStore sees the session, so registering also stored
        // it.
        Assert.True(new LauncherAuthService(new TokenStore(_paths), new HttpClient(), () => _backend.Url).HasStoredSession);
    }

    [Fact]
    public async Task Register_TakenName_ShowsTheBackendsRefusal()
    {
        await CreateAccount("Carol", "pw");
        var form = Assert.IsType<LoginViewModel>(Start(_backend.Url).CurrentPage).Register;
        (form.Username, form.Email, form.Password, form.ConfirmPassword, form.AcceptRules) = ("carol", "c2@x.org", "pw", "pw", true);

        await form.SubmitCommand.ExecuteAsync(null);

        // The backend's refusal text follows the launcher's own prefix.
        Assert.Equal("The account was not created: That account name is already taken.", form.ErrorMessage);
    }

    [Fact]
    public async Task SignIn_WithTheServiceStopped_SaysItIsUnavailable()
    {
        // FreePort gives a port with nothing listening, so the request cannot connect.
        var login = Assert.IsType<LoginViewModel>(Start($"http://127.0.0.1:{BackendStandIn.FreePort()}").CurrentPage);
        (login.Username, login.Password) = ("alice", "pw1");

        await login.SignInCommand.ExecuteAsync(null);

        Assert.Equal("The account service is unavailable right now.", login.ErrorMessage);
    }
}
