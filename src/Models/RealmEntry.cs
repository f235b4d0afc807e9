using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WowLauncher.Models
{
    /// <summary>
    /// One realm in the launcher config. Presets come from <see cref="RealmRegistry"/>; the rest
    /// were added by the user and are what profile sync carries.
    /// </summary>
    public sealed class RealmEntry
    {
        public string Id { get; set; } = "";

        public string Name { get; set; } = "";

        public string RealmlistAddress { get; set; } = "";

        public string ClientKey { get; set; } = "";

        public List<string> ClientKeys { get; set; } = new();

        public string ManifestUrl { get; set; } = "";

        public bool IsPreset { get; set; }

        /// <summary>Unix milliseconds.</summary>
        public long AddedAt { get; set; }

        /// <summary>Unix milliseconds.</summary>
        public long UpdatedAt { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    /// <summary>
    /// A server entry from older configs, kept as it was read so a save writes it back unchanged.
    /// </summary>
    public sealed class LegacyServerProfile
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}
