using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// The main manifest (manifest.json at LauncherConfig.ManifestUrl): the realm, the launcher's
/// latest version, the expansions with their client file manifests, and the language packs.
/// </summary>
public sealed class ServerManifest
{
    public ManifestRealm Realm { get; set; } = new();
    public ManifestLauncher Launcher { get; set; } = new();
    public List<Expansion> Expansions { get; set; } = new();
    public List<ManifestLanguagePack> LanguagePacks { get; set; } = new();
}

/// <summary>The realm and the address written to the client's realmlist.</summary>
public sealed class ManifestRealm
{
    public string Name { get; set; } = "";
    public string Realmlist { get; set; } = "";
}

/// <summary>The newest launcher version and the page it is downloaded from.</summary>
public sealed class ManifestLauncher
{
    public string Version { get; set; } = "";
    public string DownloadPage { get; set; } = "";
}

/// <summary>One locale of a build: the client files under Data/&lt;locale&gt;/.</summary>
public sealed class ManifestLanguagePack
{
    public int Build { get; set; }
    public string Locale { get; set; } = "";
    public long Size { get; set; }
    public int FileCount { get; set; }
}
