using WowLauncher.Startup;

namespace WowLauncher.Services;

/// <summary>A backend sign-in as the token store keeps it.</summary>
public sealed record LauncherSession(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, string Account);

/// <summary>How a sign-in or registration call ended; Message is the backend's text of a refusal.</summary>
public sealed record LoginOutcome(AuthResultKind Kind, string? Message = null);

public sealed record RegisterRequest(string Username, string Email, string Password, bool Newsletter);

public enum RefreshOutcome { NotNeeded, Refreshed, SignedOut, Unavailable }
