using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Serilog;
using WowLauncher.Localization;
using WowLauncher.Startup;

namespace WowLauncher.Services;

/// <summary>
/// Sign-in, registration, token refresh and sign-out against the backend's /auth calls under
/// LauncherConfig.AccountApiBaseUrl. The session is kept in the token store between starts, and
/// every call is bounded by AuthPolicy.Timeout.
/// </summary>
public sealed class LauncherAuthService : ILauncherAuthService, IAuthGateway
{
    /// <summary>An access token this close to its expiry is renewed by RefreshAsync.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    private readonly ITokenStore _store;
    private readonly Func<string> _apiBase;
    private readonly HttpClient _http;
    private LauncherSession? _session;

    public LauncherAuthService(ITokenStore store, HttpClient http, Func<string> apiBase)
    {
        _store = store;
        _apiBase = apiBase;
        _http = http;
        _session = store.Load();
    }

    public bool IsLoggedIn => _session != null;
    public string? CurrentToken => _session?.AccessToken;
    public string? CurrentAccount => _session?.Account;
    public DateTimeOffset? CurrentExpiresAt => _session?.ExpiresAt;
    public long SessionEpoch { get; private set; }

    /// <summary>A stored session whose access token is still valid: the start skips the login view.</summary>
    public bool HasStoredSession => _session != null && _session.ExpiresAt > DateTimeOffset.UtcNow;

    public Task<LoginOutcome> LoginAsync(string username, string password, CancellationToken ct = default)
        => SignInCallAsync("auth/login", new { username, password }, ct);

    public Task<LoginOutcome> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
        => SignInCallAsync("auth/register", request, ct);

    /// <summary>The login view's way in: a rejected, timed-out or unreachable sign-in each has its text.</summary>
    public async Task<AuthResult> SignInAsync(string username, string password, CancellationToken ct)
    {
        var outcome = await LoginAsync(username, password, ct);
        return outcome.Kind switch
        {
            AuthResultKind.Success => AuthResult.Success(CurrentAccount!),
            AuthResultKind.Rejected => AuthResult.Rejected(Loc.T("Login_Error_Rejected")),
            AuthResultKind.Timeout => AuthResult.Timeout(Loc.T("Login_Error_Timeout")),
            _ => AuthResult.Unavailable(Loc.T("Login_Error_Unavailable")),
        };
    }

    public void Logout()
    {
        if (_session is not { } ended) return;
        End();
        _ = RevokeAsync(ended);
    }

    public async Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default)
    {
        if (_session is not { } current || current.ExpiresAt - DateTimeOffset.UtcNow > RefreshMargin)
            return RefreshOutcome.NotNeeded;
        try
        {
            using var response = await SendAsync("auth/refresh", new { refreshToken = current.RefreshToken }, null, ct);
            // A sign-out or another sign-in while the call ran wins over its answer.
            if (_session != current) return RefreshOutcome.NotNeeded;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                End();
                return RefreshOutcome.SignedOut;
            }
            if (!response.IsSuccessStatusCode) return RefreshOutcome.Unavailable;
            Keep(await response.Content.ReadFromJsonAsync<SessionDto>(JsonSerializerOptions.Web, ct));
            return RefreshOutcome.Refreshed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Warning("Token refresh failed: {Error}", ex.Message);
            return RefreshOutcome.Unavailable;
        }
    }

    private async Task<LoginOutcome> SignInCallAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync(path, body, null, ct);
            if (response.IsSuccessStatusCode)
            {
                Keep(await response.Content.ReadFromJsonAsync<SessionDto>(JsonSerializerOptions.Web, ct));
                SessionEpoch++;
                return new LoginOutcome(AuthResultKind.Success);
            }
            // A refusal (4xx) carries the backend's text; anything else means the service is not there.
            if ((int)response.StatusCode is < 400 or >= 500) return new LoginOutcome(AuthResultKind.Unavailable);
            var error = await response.Content.ReadFromJsonAsync<ErrorDto>(JsonSerializerOptions.Web, ct);
            return new LoginOutcome(AuthResultKind.Rejected, error?.Error);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new LoginOutcome(AuthResultKind.Timeout);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("Account service call {Path} failed: {Error}", path, ex.Message);
            return new LoginOutcome(AuthResultKind.Unavailable);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(string path, object body, string? token, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(AuthPolicy.Timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, _apiBase().TrimEnd('/') + "/" + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonSerializerOptions.Web), Encoding.UTF8, "application/json"),
        };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        return await _http.SendAsync(request, limit.Token);
    }

    private void Keep(SessionDto? dto)
    {
        var session = new LauncherSession(dto!.AccessToken, dto.RefreshToken,
            DateTimeOffset.FromUnixTimeSeconds(dto.ExpiresAt), dto.Account.Username);
        _store.Save(session);
        _session = session;
    }

    private void End()
    {
        _session = null;
        SessionEpoch++;
        _store.Clear();
    }

    /// <summary>The backend drops the session; the launcher is signed out whether or not it answers.</summary>
    private async Task RevokeAsync(LauncherSession ended)
    {
        try
        {
            using var _ = await SendAsync("auth/logout", new { refreshToken = ended.RefreshToken }, ended.AccessToken, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Warning("Sign-out call failed: {Error}", ex.Message);
        }
    }

    private sealed record SessionDto(string AccessToken, string RefreshToken, long ExpiresAt, AccountDto Account);
    private sealed record AccountDto(string Username);
    private sealed record ErrorDto(string? Error);
}
