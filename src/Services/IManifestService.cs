using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// Callers should treat a null result from any fetch here as a rejected manifest, never as an empty
/// one.
/// </summary>
public interface IManifestService
{
    /// <summary>
    /// Acquires the signed file manifest pointed at by the signed realmlist
    /// and pins the manifest URL resolved by the accepted realmlist.
    /// Production results include a VerifiedFileManifest. Null means fetch,
    /// signature, release policy, or manifest-pin acquisition failed.
    /// Implementations that already pinned a specific manifest URL may fetch
    /// that pin without RealmTrustFailure.
    /// </summary>
    Task<ServerManifest?> FetchAsync(CancellationToken ct = default);

    /// <summary>
    /// Fetches only signed launcherUpdateUrl when LauncherUpdateState needs a
    /// cold controller update gate after the normal main-manifest path faulted.
    /// Null means transport, signature, policy, or size failure.
    /// </summary>
    Task<ServerManifest?> FetchLauncherManifestAsync(CancellationToken ct = default);

    /// <summary>
    /// Compatibility overload for legacy implementations and tests that do not
    /// expose the production verifier's typed trust policy.
    /// </summary>
    Task<ClientFileManifest?> FetchFileManifestAsync(string url, CancellationToken ct = default);

    /// <summary>
    /// Fetches a payload manifest when a pinned SHA-256 is supplied. The
    /// default implementation returns null for a missing pin and otherwise
    /// delegates to the unpinned overload.
    /// </summary>
    Task<ClientFileManifest?> FetchFileManifestAsync(
        string url,
        string expectedSha256,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace-only pin returns null without any network request. Only a
        // non-blank pin reaches the unpinned overload, so implementations that override neither
        // method still refuse to fetch a payload manifest through this path when no pin is given.
        return string.IsNullOrWhiteSpace(expectedSha256)
            ? Task.FromResult<ClientFileManifest?>(null)
            : FetchFileManifestAsync(url, ct);
    }

    /// <summary>
    /// Reports the most recent <see cref="FetchAsync"/> pin failure that is
    /// safe for the caller to stop retrying, such as manifest origin outside
    /// realm trust. None means no pin failure (or an unpinned verified path).
    /// </summary>
    SignedManifestFailure RealmTrustFailure => SignedManifestFailure.None;
}
