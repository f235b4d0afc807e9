using System.Net.Http;
using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// Acquires the server manifest through a signed manifest source and refuses
/// it unless the source verified it: a failed or absent signature is a hard
/// reject and null is returned.
/// </summary>
public sealed class ManifestSignatureGate : IManifestSignatureGate
{
    public const string SignatureSuffix = ".sig";

    private readonly SignedManifestSource _source;

    /// <summary>
    /// Compatibility constructor for callers that do not participate in launch
    /// trust.
    /// </summary>
    public ManifestSignatureGate(
        HttpClient httpClient,
        ManifestSignature signature,
        ManifestReleasePolicy policy,
        Serilog.ILogger log)
        : this(new SignedManifestSource(httpClient, signature, policy, log))
    {
    }

    /// <summary>
    /// This gate adds no checks of its own. Signature, release policy and size rejection all happen
    /// inside the supplied source.
    /// </summary>
    public ManifestSignatureGate(SignedManifestSource source)
    {
        _source = source;
    }

    /// <summary>
    /// Verified manifest, or null when the manifest or signature is
    /// missing/invalid, when release policy rejects the in-flight version, or
    /// when the manifest body fails our size guardrail.
    /// </summary>
    public async Task<ServerManifest?> AcquireVerifiedAsync(
        System.Threading.CancellationToken ct = default)
    {
        SignedManifestResult result = await _source.AcquireAsync(ct).ConfigureAwait(false);
        // Only the manifest is returned, so every kind of rejection reaches the caller as the same
        // null.
        return result.Manifest;
    }
}
