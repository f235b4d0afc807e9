/*
 * Merges this device's realm profile with the server copy and compares two profiles for equal
 * content. Union folds tombstones from both sides into a map of latest deletion times and drops
 * realms deleted after they were added. For each id the newer edit wins, with ties going to the
 * local copy, and the output is then trimmed and sorted. SameContent compares two profiles field
 * by field, ignoring list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WowLauncher.Models
{
    public static class ProfileMerge
    {
        /// <summary>
        /// Caps the number of stored tombstones; when there are more, the most recently deleted
        /// ones are kept.
        /// </summary>
        public const int MaxTombstones = 200;

        /// <param name="server">Server snapshot (other devices); may be null when none yet.</param>
        /// <param name="local">This device's config; wins on tie (last-edited-wins).</param>
        public static LauncherProfile Union(LauncherProfile? server, LauncherProfile local)
        {
            var merged = new LauncherProfile();
            var graves = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            foreach (var g in (server?.DeletedRealms ?? new List<ProfileGrave>())
                .Concat(local.DeletedRealms))
            {
                if (string.IsNullOrWhiteSpace(g.Id)) continue;
                // Ids are matched case-insensitively, and the later deletion time wins.
                graves[g.Id] = graves.TryGetValue(g.Id, out var old)
                    ? Math.Max(old, g.DeletedAt)
                    : g.DeletedAt;
            }

            // A grave hides a realm only when it is strictly newer: a grave at 500 drops a realm
            // added at 400 but keeps one added at 500 or 600, so re-adding a realm revives it.
            bool IsTombstoned(ProfileRealm r) =>
                graves.TryGetValue(r.Id, out var deletedAt) && deletedAt > r.AddedAt;

            var realms = new Dictionary<string, ProfileRealm>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in server?.Realms ?? new List<ProfileRealm>())
            {
                if (!r.IsUsable() || IsTombstoned(r)) continue;
                realms[r.Id] = r;
            }

            foreach (var r in local.Realms)
            {
                if (!r.IsUsable() || IsTombstoned(r)) continue;
                // Server entries are already in place. A local entry replaces its match when its
                // LastTouched is equal or later, so ties go to this device.
                if (!realms.TryGetValue(r.Id, out var existing) ||
                    existing.LastTouched <= r.LastTouched)
                {
                    realms[r.Id] = r;
                }
            }

            // Surviving realms lose their graves, so a revived realm does not carry a tombstone
            // forward.
            foreach (var id in realms.Keys.ToList())
                graves.Remove(id);

            merged.Realms = realms.Values
                .OrderBy(r => r.Id, StringComparer.Ordinal)
                .ToList();

            // Newest graves come first and are capped at MaxTombstones, then re-sorted by id so
            // the output order is stable.
            merged.DeletedRealms = graves
                .OrderByDescending(kv => kv.Value)
                .Take(MaxTombstones)
                .Select(kv => new ProfileGrave { Id = kv.Key, DeletedAt = kv.Value })
                .OrderBy(g => g.Id, StringComparer.Ordinal)
                .ToList();

            // Keep this device's selection if still valid; else adopt the server's.
            bool localSelectionValid =
                !string.IsNullOrWhiteSpace(local.SelectedRealmId) &&
                (merged.Realms.Any(r => string.Equals(r.Id, local.SelectedRealmId, StringComparison.OrdinalIgnoreCase)) ||
                 RealmRegistry.Presets().Any(p => string.Equals(p.Id, local.SelectedRealmId, StringComparison.OrdinalIgnoreCase)));

            // When the local choice is neither a merged realm nor a preset, the server's choice is
            // taken without further checks.
            merged.SelectedRealmId =
                localSelectionValid || server == null
                    ? local.SelectedRealmId
                    : server.SelectedRealmId;

            return merged;
        }

        public static bool SameContent(LauncherProfile a, LauncherProfile b)
        {
            if (a.Realms.Count != b.Realms.Count) return false;
            if (!string.Equals(a.SelectedRealmId, b.SelectedRealmId, StringComparison.Ordinal))
                return false;
            if (a.DeletedRealms.Count != b.DeletedRealms.Count) return false;

            // Ids in b must be unique for ToDictionary, and Union's output meets this.
            var otherDeleted = b.DeletedRealms
                .ToDictionary(g => g.Id, g => g.DeletedAt, StringComparer.OrdinalIgnoreCase);
            foreach (var g in a.DeletedRealms)
            {
                if (!otherDeleted.TryGetValue(g.Id, out var ts)) return false;
                if (ts != g.DeletedAt) return false;
            }

            var other = b.Realms.ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var r in a.Realms)
            {
                if (!other.TryGetValue(r.Id, out var o)) return false;
                if (r.Name != o.Name || r.RealmlistAddress != o.RealmlistAddress ||
                    r.ClientKey != o.ClientKey || r.ManifestUrl != o.ManifestUrl ||
                    r.AddedAt != o.AddedAt || r.UpdatedAt != o.UpdatedAt)
                {
                    return false;
                }

                // Null ClientKeys counts as an empty list, and the order of keys matters.
                if (!(r.ClientKeys ?? new List<string>())
                    .SequenceEqual(o.ClientKeys ?? new List<string>()))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
