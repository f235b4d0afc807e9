/*
 * Exposes one fixed ten-second timeout as a shared read-only value.
 */
namespace WowLauncher.Startup;

public static class AuthPolicy
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
}
