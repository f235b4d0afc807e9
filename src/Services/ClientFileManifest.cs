namespace WowLauncher.Services;

/// <summary>The files of one client build; wire paths use '/' only (see ManifestPath).</summary>
public sealed class ClientFileManifest
{
    public int Build { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
}

/// <summary>One client file: its path in the client folder, size, SHA-256 (lowercase hex) and where it is downloaded.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
}
