using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WowLauncher.Models
{
    /// <summary>A user-added realm as profile sync carries it.</summary>
    public sealed class ProfileRealm
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("realmlistAddress")]
        public string RealmlistAddress { get; set; } = "";

        [JsonPropertyName("clientKey")]
        public string ClientKey { get; set; } = "";

        [JsonPropertyName("clientKeys")]
        public List<string> ClientKeys { get; set; } = new();

        [JsonPropertyName("manifestUrl")]
        public string ManifestUrl { get; set; } = "";

        [JsonPropertyName("addedAt")]
        public long AddedAt { get; set; }

        [JsonPropertyName("updatedAt")]
        public long UpdatedAt { get; set; }

        /// <summary>The later of AddedAt and UpdatedAt: the last edit on any device.</summary>
        [JsonIgnore]
        public long LastTouched => Math.Max(AddedAt, UpdatedAt);

        /// <summary>A realm needs an id and an address to be listed.</summary>
        public bool IsUsable() =>
            !string.IsNullOrWhiteSpace(Id) && !string.IsNullOrWhiteSpace(RealmlistAddress);

        public static ProfileRealm From(RealmEntry r) => new()
        {
            Id = r.Id,
            Name = r.Name,
            RealmlistAddress = r.RealmlistAddress,
            ClientKey = r.ClientKey,
            ClientKeys = new List<string>(r.ClientKeys ?? new List<string>()),
            ManifestUrl = r.ManifestUrl,
            AddedAt = r.AddedAt,
            UpdatedAt = r.UpdatedAt,
        };
    }

    /// <summary>Deletion marker for a realm id; DeletedAt is in Unix milliseconds.</summary>
    public sealed class ProfileGrave
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("deletedAt")]
        public long DeletedAt { get; set; }
    }
}
