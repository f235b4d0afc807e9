/*
 * Exception type whose constructors pass a message and an optional inner exception to Exception.
 */
namespace WowLauncher.Services;

public sealed class ManifestTrustException : Exception
{
    public ManifestTrustException(string message) : base(message) { }

    public ManifestTrustException(string message, Exception inner) : base(message, inner) { }
}
