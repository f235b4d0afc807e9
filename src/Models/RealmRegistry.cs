using System.Collections.Generic;

namespace WowLauncher.Models
{
    /// <summary>The realms the launcher ships with and their default endpoints.</summary>
    public static class RealmRegistry
    {
        public const string ZaldanoManifest = "https://zaldano.app/launcher/manifest.json";

        public const string ZaldanoFiles = "https://zaldano.app/launcher/files/";

        /// <summary>The shipped realm: the one a fresh config selects.</summary>
        public static IReadOnlyList<RealmEntry> Presets()
        {
            var defaults = new LauncherConfig();
            return new List<RealmEntry>
            {
                new()
                {
                    Id = defaults.SelectedRealmId,
                    Name = defaults.SelectedRealmId,
                    RealmlistAddress = defaults.RealmlistAddress,
                    ManifestUrl = defaults.ManifestUrl,
                    IsPreset = true,
                },
            };
        }
    }
}
