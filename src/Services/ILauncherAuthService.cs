namespace WowLauncher.Services;

/// <summary>
/// Account login/logout against the launcher backend.
/// </summary>
public interface ILauncherAuthService
{
    bool IsLoggedIn { get; }
    /// <summary>Exact backend-issued bearer material while logged in.</summary>
    string? CurrentToken { get; }
    string? CurrentAccount { get; }

    /// <summary>
    /// When the current session's access token expires. Defaults to null.
    /// </summary>
    DateTimeOffset? CurrentExpiresAt => null;

    /// <summary>
    /// Identifies the current sign-in session. Defaults to 0.
    /// </summary>
    long SessionEpoch => 0;

    Task<LoginOutcome> LoginAsync(string username, string password, CancellationToken ct = default);
    Task<LoginOutcome> RegisterAsync(RegisterRequest request, CancellationToken ct = default);
    void Logout();

    /// <summary>
    /// Refreshes the access token when needed. Defaults to reporting that no refresh was needed.
    /// </summary>
    Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default)
        => Task.FromResult(RefreshOutcome.NotNeeded);

    /// <summary>
    /// Logs out and says whether the logout completed. Defaults to <see cref="Logout"/>.
    /// </summary>
    bool TryLogout()
    {
        // The default always reports success because Logout returns nothing it could check.
        Logout();
        return true;
    }
}
