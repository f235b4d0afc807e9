/*
 * Defines the realm profile exchanged during sync and the request that wraps it with a base
 * version. FromConfig projects a LauncherConfig into this shape, keeping only user-added realms
 * and one tombstone per id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace WowLauncher.Models
{
    public sealed class LauncherProfile
    {
        [JsonPropertyName("realms")]
        public List<ProfileRealm> Realms { get; set; } = new();

        [JsonPropertyName("selectedRealmId")]
        public string SelectedRealmId { get; set; } = "";

        [JsonPropertyName("deletedRealms")]
        public List<ProfileGrave> DeletedRealms { get; set; } = new();

        /// <summary>
        /// Derived from DeletedRealms and excluded from JSON, so it never appears in the payload.
        /// </summary>
        [JsonIgnore]
        public List<string> DeletedRealmIds =>
            DeletedRealms.Select(g => g.Id).ToList();

        public static LauncherProfile FromConfig(LauncherConfig cfg)
        {
            // A null list counts as empty, and presets and realms with a blank Id are dropped.
            var realms = (cfg.Realms ?? new List<RealmEntry>())
                .Where(r => !r.IsPreset && !string.IsNullOrWhiteSpace(r.Id))
                .Select(ProfileRealm.From)
                .ToList();

            // Graves whose ids differ only in case collapse to one grave with the latest time: abc
            // at 100 and ABC at 250 give abc at 250.
            var deleted = (cfg.DeletedRealms ?? new List<ProfileGrave>())
                .Where(g => !string.IsNullOrWhiteSpace(g.Id))
                .GroupBy(g => g.Id, StringComparer.OrdinalIgnoreCase)
                .Select(grp => new ProfileGrave
                {
                    Id = grp.Key,
                    DeletedAt = grp.Max(g => g.DeletedAt)
                })
                .ToList();

            return new LauncherProfile
            {
                SelectedRealmId = cfg.SelectedRealmId ?? "",
                Realms = realms,
                DeletedRealms = deleted
            };
        }
    }

    public sealed class LauncherProfilePutRequest
    {
        [JsonPropertyName("baseVersion")]
        public long BaseVersion { get; set; }

        [JsonPropertyName("profile")]
        public LauncherProfile Profile { get; set; } = new();
    }
}
