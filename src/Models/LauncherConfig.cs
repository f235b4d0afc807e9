/*
 * Holds the launcher's saved settings: endpoints, realm and legacy server lists with their
 * selections, client install and version maps, profile sync state, Linux runtime choice and shell
 * options. Every property has a default, so a new instance can stand in for a missing or partial
 * config. Realms, SelectedRealmId and DeletedRealms feed LauncherProfile.FromConfig, which builds
 * the synced profile.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WowLauncher.Models
{
    public sealed class LauncherConfig
    {
        public string ManifestUrl { get; set; } = RealmRegistry.ZaldanoManifest;

        public string RealmlistAddress { get; set; } = "play.zaldano.app";

        public string WowExecutablePath { get; set; } = "WoW.exe";

        public string PatchServerBaseUrl { get; set; } = RealmRegistry.ZaldanoFiles;

        public string AccountApiBaseUrl { get; set; } = "";

        public string SiteBaseUrl { get; set; } = "https://zaldano.app";

        /// <summary>A page under SiteBaseUrl.</summary>
        public string SitePage(string page) => SiteBaseUrl.TrimEnd('/') + "/" + page;

        public bool ProfileSyncEnabled { get; set; }

        public long ProfileVersion { get; set; }

        /// <summary>
        /// Tombstones for removed realms. FromConfig merges entries whose ids differ only in case
        /// and keeps the latest DeletedAt.
        /// </summary>
        public List<ProfileGrave> DeletedRealms { get; set; } = new();

        public bool SettingsSyncBindingsEnabled { get; set; } = true;

        public string SettingsSyncDeviceId { get; set; } = "";

        /// <summary>
        /// Only entries that are not presets and have a non-blank Id reach the synced profile.
        /// </summary>
        public List<RealmEntry> Realms { get; set; } = new();

        /// <summary>
        /// Copied into the synced profile, where a null here becomes an empty string.
        /// </summary>
        public string SelectedRealmId { get; set; } = "zaldano";

        public List<LegacyServerProfile> CustomServers { get; set; } = new();

        public string SelectedServerId { get; set; } = "";

        public string LastAccountName { get; set; } = "";

        public string Locale { get; set; } = "enUS";

        /// <summary>
        /// An empty value matches the code of the follow-the-game entry in
        /// LauncherLanguageChoice.All.
        /// </summary>
        public string LauncherLanguage { get; set; } = "";

        public string AddonProfile { get; set; } = "";

        public Dictionary<int, string> ClientInstalls { get; set; } = new();

        public string LastPhase { get; set; } = "";

        public string SelectedExpansion { get; set; } = "";

        public Dictionary<int, string> InstalledClientVersions { get; set; } = new();

        public Dictionary<string, string> LocaleClientInstalls { get; set; } = new();

        public Dictionary<string, string> LocaleClientVersions { get; set; } = new();

        public Dictionary<string, string> KnownWholeClients { get; set; } = new();

        public string LinuxRuntime { get; set; } = "auto";

        public string LinuxRuntimeCustomPath { get; set; } = "";

        public CloseAction CloseAction { get; set; } = CloseAction.Ask;

        public bool DesktopIntegrationDone { get; set; }

        public string? PreferredInstallRoot { get; set; }

        public string? LibraryRoot { get; set; }

        public string LauncherShell { get; set; } = "";

        public string LauncherShellFakeAuth { get; set; } = "success";

        public bool LauncherShellAllowSkipSignIn { get; set; }

        /// <summary>
        /// Collects JSON members that match no property on read and writes them back on save, so
        /// keys this class does not know survive a load and save.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}
