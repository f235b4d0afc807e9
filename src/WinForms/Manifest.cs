using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WowLauncher;

/// <summary>
/// What the portal publishes about the realm: its name, address and state, the downloads in
/// groups (group "addons" holds addons, any other group is an installer), the server modules and
/// the current launcher build.
/// </summary>
public sealed class Manifest
{
    [JsonPropertyName("version")]   public string? Version { get; set; }
    [JsonPropertyName("generated")] public string? Generated { get; set; }
    [JsonPropertyName("realm")]     public RealmInfo? Realm { get; set; }
    [JsonPropertyName("groups")]    public List<Group> Groups { get; set; } = new();
    [JsonPropertyName("modules")]   public List<Module> Modules { get; set; } = new();
    [JsonPropertyName("launcher")]  public LauncherInfo? Launcher { get; set; }

    /// <summary>GET and parse the manifest. Throws on any failure: without it there is nothing to show.</summary>
    public static async Task<Manifest> FetchAsync(string url, HttpClient http)
    {
        string body = await http.GetStringAsync(url);
        var m = JsonSerializer.Deserialize<Manifest>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("the manifest was empty");
        // A JSON null replaces the empty lists; callers count and walk these without checking.
        m.Groups ??= new();
        foreach (var g in m.Groups) g.Files ??= new();
        return m;
    }

    public sealed class RealmInfo
    {
        [JsonPropertyName("name")]      public string? Name { get; set; }
        [JsonPropertyName("realmlist")] public string? Realmlist { get; set; }
        /// <summary>Null means the portal gives no state, which is not the same as down.</summary>
        [JsonPropertyName("up")]        public bool? Up { get; set; }
    }

    public sealed class Group
    {
        [JsonPropertyName("id")]    public string? Id { get; set; }
        [JsonPropertyName("files")] public List<Item> Files { get; set; } = new();
    }

    public sealed class Item
    {
        [JsonPropertyName("id")]          public string? Id { get; set; }
        [JsonPropertyName("name")]        public string? Name { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("url")]         public string? Url { get; set; }
        /// <summary>Set only for addons the realm hosts itself: those can be installed from here.</summary>
        [JsonPropertyName("urlInternal")] public string? UrlInternal { get; set; }
        [JsonPropertyName("urlExternal")] public string? UrlExternal { get; set; }
        [JsonPropertyName("sha256")]      public string? Sha256 { get; set; }
        /// <summary>Where it unpacks, relative to the game folder; null is the folder itself.</summary>
        [JsonPropertyName("path")]        public string? Path { get; set; }
        [JsonPropertyName("unpack")]      public bool Unpack { get; set; }
        [JsonPropertyName("ours")]        public bool Ours { get; set; }

        /// <summary>
        /// The host serves a page, not a file: the link ends in a folder or a web page. A blank
        /// link is not browser-only, it is unpublished.
        /// </summary>
        [JsonIgnore]
        public bool IsBrowserOnly => Uri.TryCreate(Url, UriKind.Absolute, out var u)
            && (u.AbsolutePath.EndsWith("/") || new[] { ".html", ".htm", ".php" }.Any(x => u.AbsolutePath.EndsWith(x, StringComparison.OrdinalIgnoreCase)));
    }

    public sealed class Module
    {
        [JsonPropertyName("id")]          public string? Id { get; set; }
        [JsonPropertyName("name")]        public string? Name { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("url")]         public string? Url { get; set; }
        /// <summary>Null means the portal only lists it as installed.</summary>
        [JsonPropertyName("enabled")]     public bool? Enabled { get; set; }
    }

    public sealed class LauncherInfo
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("notes")]   public string? Notes { get; set; }
        [JsonPropertyName("x64")]     public Build? X64 { get; set; }
        [JsonPropertyName("x86")]     public Build? X86 { get; set; }

        public Build? ForThisProcess() => Environment.Is64BitProcess ? X64 : X86;
    }

    public sealed class Build
    {
        [JsonPropertyName("url")]    public string? Url { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    }
}
