namespace WowLauncher.Services;

/// <summary>Why the last manifest fetch was refused for good (IManifestService.RealmTrustFailure).</summary>
public enum SignedManifestFailure
{
    None,
}
