using System.Text.Json;
using System.Text.Json.Serialization;

namespace WowLauncher;

/// <summary>
/// The portal sign-in, kept across runs (and across a launcher update) beside the settings.
/// </summary>
public sealed class Auth
{
    [JsonPropertyName("token")]    public string? Token    { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }

    static string PathOf => Path.Combine(Paths.Root, "auth.json");

    /// <summary>Never throws: a missing or unreadable file is no sign-in.</summary>
    public static Auth Load()
    {
        try { return File.Exists(PathOf) ? JsonSerializer.Deserialize<Auth>(File.ReadAllText(PathOf)) ?? new Auth() : new Auth(); }
        catch { return new Auth(); }
    }

    public void Save()
    {
        try { File.WriteAllText(PathOf, JsonSerializer.Serialize(this)); }
        catch (Exception ex) { Log.Write("could not save the sign-in: " + ex.Message); }
    }
}
