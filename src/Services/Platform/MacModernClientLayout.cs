/*
 * Resolves where a macOS modern client bundle keeps its files, starting from one client executable
 * path. It takes the variant, client-root and bundle directories as successive parent directories,
 * then picks a proxy binary in the bundle's Hermes folder by architecture. All paths go into one
 * record, and any exception yields null.
 */
using System.Runtime.InteropServices;

namespace WowLauncher.Services.Platform;

public sealed record MacModernClientLayout(
    string BundleRoot,
    string ClientExe,
    string CustomServerExe,
    string ClientDir,
    string ProxyExe,
    string ProxyDir,
    string ConfigWtf,
    bool ProxyRequiresOpenSsl = false)
{
    /// <summary>
    /// Expected beside ClientExe in the variant folder.
    /// </summary>
    public const string CustomServerExeName = "WowClassic_ForCustomServers.exe";

    public static MacModernClientLayout? Resolve(
        string clientExePath,
        Architecture? architecture = null,
        Func<string, bool>? fileExists = null)
    {
        try
        {
            // ClientExe sits inside a per-variant subfolder; walk up three
            // levels from the .exe to reach the bundle root.
            var variantDir = Path.GetDirectoryName(Path.GetFullPath(clientExePath));
            // Example: /B/Client/_classic_/Wow.exe gives variant _classic_, client root /B/Client
            // and bundle root /B.
            if (variantDir is null)
                return null;
            var clientRootDir = Path.GetDirectoryName(variantDir);
            if (clientRootDir is null)
                return null;
            var bundleRoot = Path.GetDirectoryName(clientRootDir);
            if (bundleRoot is null)
                return null;

            var proxyDir = Path.Combine(bundleRoot, "Hermes");
            // Pick the proxy binary matching the host architecture.
            // fileExists is injected for tests so the probe is deterministic.
            var candidates = ProxyBinaryResolver.MacCandidates(
                architecture ?? RuntimeInformation.ProcessArchitecture);
            var proxy = ProxyBinaryResolver.Resolve(proxyDir, candidates, fileExists);
            // CustomServerExe and ConfigWtf are only combined from the variant folder; nothing
            // here checks that they exist.
            return new MacModernClientLayout(
                BundleRoot: bundleRoot,
                ClientExe: Path.GetFullPath(clientExePath),
                CustomServerExe: Path.Combine(variantDir, CustomServerExeName),
                ClientDir: variantDir,
                ProxyExe: proxy.Path,
                ProxyDir: proxyDir,
                ConfigWtf: Path.Combine(variantDir, "WTF", "Config.wtf"),
                ProxyRequiresOpenSsl: proxy.RequiresOpenSsl);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
