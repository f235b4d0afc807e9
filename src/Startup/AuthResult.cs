/*
 * Describes a sign-in outcome as a kind plus an account name (set only on success) or a message
 * (set otherwise), built through four factories. IAuthGateway yields it asynchronously from
 * credentials.
 */
namespace WowLauncher.Startup;

public sealed record AuthResult(AuthResultKind Kind, string? AccountName, string? Message)
{
    public static AuthResult Success(string accountName) => new(AuthResultKind.Success, accountName, null);
    public static AuthResult Rejected(string message) => new(AuthResultKind.Rejected, null, message);
    public static AuthResult Timeout(string message) => new(AuthResultKind.Timeout, null, message);
    public static AuthResult Unavailable(string message) => new(AuthResultKind.Unavailable, null, message);
}

public interface IAuthGateway
{
    Task<AuthResult> SignInAsync(string username, string password, CancellationToken ct);

    /// <summary>
    /// Default member, so implementers that don't override it report no stored session.
    /// </summary>
    bool HasStoredSession => false;
}
