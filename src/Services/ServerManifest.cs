namespace WowLauncher.Services;

/// <summary>
/// The signed main manifest: it carries the file manifest and the launcher update URL. Nothing
/// reads its contents yet.
/// </summary>
public sealed class ServerManifest
{
}
