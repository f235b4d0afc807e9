using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>
/// The main manifest (manifest.json at LauncherConfig.ManifestUrl): the realm, the launcher's
/// latest version, and the expansions with their client file manifests.
/// </summary>
public sealed class ServerManifest
{
    public ManifestRealm Realm { get; set; } = new();
    public ManifestLauncher Launcher { get; set; } = new();
    public List<Expansion> Expansions { get; set; } = new();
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

/// <summary>
/// One locale of a build, as ILanguagePackService's pack calls take it. Packs come with the client
/// files (Data/&lt;locale&gt;/), so nothing reads one.
/// </summary>
public sealed class ManifestLanguagePack;
