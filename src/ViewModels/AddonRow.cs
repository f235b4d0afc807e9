/*
 * Combines a catalog entry with its install state on this machine into one bindable row for the
 * add-on page. Catalog values are read straight from the entry and never change. State values are
 * copied in by Apply. When Apply or a caller changes a state field, the generated setter also
 * raises change notifications for every derived property listed on that field, so computed texts
 * and button states refresh without being stored. Busy is not part of the status and must be
 * toggled by the caller around an operation.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WowLauncher.Models;
using WowLauncher.Services;

namespace WowLauncher.ViewModels;

/// <summary>
/// Ein Eintrag der Add-on-Seite: der Katalogeintrag plus der Zustand auf diesem Rechner.
/// </summary>
public sealed partial class AddonRow : ObservableObject
{
    public AddonRow(AddonEntry entry, AddonStatus status)
    {
        Entry    = entry;
        // The category is normalized once here; any value CategoryText does not list is shown
        // under the "other" label.
        Category = AddonCategories.Normalize(entry.Category);
        // Applying the status in the constructor replaces the default of FitsClient (true) and the
        // empty InstalledVersion with the real values before the row is bound.
        Apply(status);
    }

    /// <summary>
    /// Only the entry is fixed. Properties read from it (Name, Homepage, Released and the rest)
    /// raise no change notifications.
    /// </summary>
    public AddonEntry Entry { get; }

    // ---- Anzeige -------------------------------------------------------------

    public string Id          => Entry.Id;
    public string Name        => Entry.Name;
    public string Summary     => Entry.Summary;
    public bool   HasSummary  => !string.IsNullOrWhiteSpace(Entry.Summary);

    /// <summary>Interne Kategorie des Eintrags.</summary>
    public string Category { get; }

    /// <summary>Anzeigename (übersetzt) - über <see cref="CategoryText"/> bezogen.</summary>
    public string CategoryLabel => CategoryText(Category);

    /// <summary>Übersetzter Anzeigename einer Kategorie (für Anzeige und Filter).</summary>
    public static string CategoryText(string category) => category switch
    {
        "combat"      => Localization.Loc.T("Addons_Cat_combat"),
        "ui"          => Localization.Loc.T("Addons_Cat_ui"),
        "bags"        => Localization.Loc.T("Addons_Cat_bags"),
        "quests"      => Localization.Loc.T("Addons_Cat_quests"),
        "maps"        => Localization.Loc.T("Addons_Cat_maps"),
        "loot"        => Localization.Loc.T("Addons_Cat_loot"),
        "auction"     => Localization.Loc.T("Addons_Cat_auction"),
        "professions" => Localization.Loc.T("Addons_Cat_professions"),
        "social"      => Localization.Loc.T("Addons_Cat_social"),
        "threat"      => Localization.Loc.T("Addons_Cat_threat"),
        "tweaks"      => Localization.Loc.T("Addons_Cat_tweaks"),
        _             => Localization.Loc.T("Addons_Cat_other"),
    };

    /// <summary>Zustandsmarke: andere Spielversion, Aktualisierung, installiert oder fremd.
    /// Leer, wenn nichts installiert ist.</summary>
    public string StateTag => !FitsClient
        ? Localization.Loc.T("Addons_OtherGameVersion")
        : !Installed || Managed
            ? HasUpdate ? Localization.Loc.T("Addons_Tag_Update") : Installed ? Localization.Loc.T("Addons_Tag_Installed") : ""
            : Localization.Loc.T("Addons_Tag_Foreign");

    /// <summary>
    /// StateTag is empty only when the entry fits the client, is not installed and has no update.
    /// For example, FitsClient=true, Installed=false, HasUpdate=false gives "". An installed entry
    /// that is not managed gets the foreign tag. A mismatched client overrides everything else.
    /// </summary>
    public bool HasStateTag => StateTag.Length > 0;

    /// <summary>Zustand «Aktualisierung».</summary>
    public bool IsUpdateTag => FitsClient && HasUpdate;

    /// <summary>Passt der Eintrag zur Suche? Leere Suche passt auf alles.</summary>
    public bool Matches(string query)
    {
        // Surrounding blanks are dropped, so a query of only spaces counts as empty and matches
        // every row.
        var q = query.Trim();
        // The text is compared ordinally and ignores case, so "bag" finds "Bagnon" in the name,
        // the summary or the author.
        return q.Length == 0
            || Name.Contains(q, System.StringComparison.OrdinalIgnoreCase)
            || Summary.Contains(q, System.StringComparison.OrdinalIgnoreCase)
            || Entry.Author.Contains(q, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Weitergabe. Nicht zeigen, was leer ist.</summary>
    public string Credit => string.Join("  ·  ",
        new[] { Entry.Author, Entry.License }.Where(s => !string.IsNullOrWhiteSpace(s)));

    // ---- Links ---------------------------------------------------------------

    public string Homepage    => Entry.Homepage;
    public bool   HasHomepage => !string.IsNullOrWhiteSpace(Entry.Homepage);

    /// <summary>Nicht zum Herunterladen, nur zum Ansehen.</summary>
    public bool IsLinkOnly => Entry.IsLinkOnly;

    /// <summary>Verweis «Projektseite» (nur bei reinen Verweisen).</summary>
    public bool ShowProjectPage => IsLinkOnly && HasHomepage;

    /// <summary>Verweis «Homepage» (bei herunterladbaren Einträgen).</summary>
    public bool ShowHomepageLink => HasHomepage && !IsLinkOnly;

    // ---- Passung -------------------------------------------------------------

    public string FitsNote => FitsClient ? "" : Localization.Loc.T("Addons_OtherGameVersion");

    // ---- Versionen -----------------------------------------------------------

    public string AvailableVersion  => Entry.Version;
    public string Released          => Entry.Released;
    public bool   HasReleased       => !string.IsNullOrWhiteSpace(Entry.Released);

    /// <summary>Versionszeile: was liegt hier, was bietet die Quelle an.</summary>
    public string VersionLine => Installed && !Managed
        ? Localization.Loc.T("Addons_State_Foreign")
        : Installed && HasUpdate
            ? Localization.Loc.F("Addons_State_UpdateAvailable", InstalledVersion, AvailableVersion)
            : Installed ? Localization.Loc.F("Addons_State_Installed", InstalledVersion)
            : IsLinkOnly ? Localization.Loc.T("Addons_State_LinkOnly")
            // Ein Inhalts-Hash ist keine «Version», die man anzeigen könnte
            : !IsContentHash(AvailableVersion) ? Localization.Loc.F("Addons_State_Available", AvailableVersion)
            : "";

    /// <summary>
    /// VersionLine is empty only for an entry that is not installed, not link-only, and whose
    /// offered version looks like a content hash.
    /// </summary>
    public bool HasVersionLine => VersionLine.Length > 0;

    /// <summary>
    /// Ten or more characters, all 0-9 or a-f, count as a hash. "3f9a0c12be" qualifies. "1.2.3"
    /// does not. "ABCDEF1234" does not, because of its upper-case letters.
    /// </summary>
    internal static bool IsContentHash(string version) =>
        version.Length >= 10 && version.All(char.IsAsciiHexDigitLower);

    /// <summary>Beschriftung des Aktionsknopfs: Installieren oder Aktualisieren.</summary>
    public string ActionLabel => HasUpdate ? Localization.Loc.T("Addons_Update") : Localization.Loc.T("Addons_Install");

    // ---- Aktionen ------------------------------------------------------------

    /// <summary>Nur herunterladbare, passende Einträge, die fehlen oder eine Aktualisierung
    /// haben; fremde Installationen werden nicht überschrieben.</summary>
    public bool CanInstall => !IsLinkOnly && FitsClient && !Busy
        && (!Installed || HasUpdate)
        && (!Installed || Managed);

    public bool CanRemove => !Busy && Installed && Managed;

    // ---- Änderung ------------------------------------------------------------

    public void Apply(AddonStatus status)
    {
        // Installed and Managed together decide the foreign case. An installed, unmanaged add-on
        // blocks CanInstall and CanRemove even when HasUpdate is true.
        Installed        = status.IsInstalled;
        Managed          = status.IsManaged;
        HasUpdate        = status.HasUpdate;
        // A missing installed version becomes "", so the formatted version texts never receive
        // null.
        InstalledVersion = status.InstalledVersion ?? "";
        FitsClient       = status.FitsClient;
    }

    // ---- gesetzte Werte -------------------------------------------------------

    [NotifyPropertyChangedFor(nameof(VersionLine), nameof(HasVersionLine),
        nameof(CanInstall), nameof(CanRemove), nameof(ActionLabel), nameof(StateTag), nameof(HasStateTag))]
    [ObservableProperty] private bool   _installed;
    /// <summary>
    /// Managed notifies the same dependents as Installed because both feed the foreign checks in
    /// VersionLine, StateTag and the action flags.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(VersionLine), nameof(HasVersionLine),
        nameof(CanInstall), nameof(CanRemove), nameof(ActionLabel), nameof(StateTag), nameof(HasStateTag))]
    [ObservableProperty] private bool   _managed;
    /// <summary>
    /// CanRemove ignores HasUpdate, so it is left out here. IsUpdateTag is added because it depends
    /// on HasUpdate.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(VersionLine), nameof(HasVersionLine), nameof(CanInstall),
        nameof(ActionLabel), nameof(StateTag), nameof(HasStateTag), nameof(IsUpdateTag))]
    [ObservableProperty] private bool   _hasUpdate;
    /// <summary>
    /// Busy only gates the two action flags. While it is true, neither install nor remove is
    /// offered.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanInstall), nameof(CanRemove))]
    [ObservableProperty] private bool   _busy;
    [NotifyPropertyChangedFor(nameof(VersionLine), nameof(HasVersionLine))]
    [ObservableProperty] private string _installedVersion = "";
    /// <summary>
    /// FitsClient also drives FitsNote and the tag properties. A mismatch removes install but still
    /// allows removal of a managed installation.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanInstall), nameof(FitsNote), nameof(StateTag), nameof(HasStateTag), nameof(IsUpdateTag))]
    [ObservableProperty] private bool   _fitsClient = true;
}
