using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Services;
using WowLauncher.Services.SettingsSync;

namespace WowLauncher.ViewModels;

/// <summary>
/// The Settings sync panel: the per-realm sync breakdown, the "Bindings, macros and settings" master switch,
/// the inline pause/sign-in notices, and the conflict / Settings sync history dialog openers.
/// </summary>
public sealed partial class SettingsSyncViewModel : ViewModelBase
{
    private readonly ISettingsSyncService _sync;
    private readonly IConfigService _config;
    private readonly IArmoryService? _armory;
    private int _refreshGeneration;
    private readonly Func<DateTimeOffset> _now;

    [ObservableProperty] private bool _bindingsEnabled;
    [NotifyPropertyChangedFor(nameof(HasStateLine))]
    [ObservableProperty] private string _stateLine = "";
    [NotifyPropertyChangedFor(nameof(HasSignInEndsLine))]
    [ObservableProperty] private string _signInEndsLine = "";
    [ObservableProperty] private bool _hasConflict;
    [ObservableProperty] private bool _isBusy;

    private string? _overviewAccount;

    /// <summary>The realm rows now on this account; empty when off/signed out.</summary>
    public ObservableCollection<SyncRealmRowViewModel> Realms { get; } = new();

    /// <summary>Conflict dialog request; the settings window opens the modal.</summary>
    public event Action<SyncConflictViewModel>? ConflictRequested;

    /// <summary>History dialog request.</summary>
    public event Action<SyncHistoryViewModel>? HistoryRequested;

    public bool HasStateLine => StateLine.Length > 0;
    public bool HasSignInEndsLine => SignInEndsLine.Length > 0;

    /// <summary>The short clock: the device's local wall clock in the active UI language.</summary>
    internal static string ClockTime(DateTimeOffset at)
    {
        System.Globalization.CultureInfo culture;
        // An active UI language unknown to .NET falls back to the invariant culture rather than
        // failing the panel.
        try { culture = System.Globalization.CultureInfo.GetCultureInfo(Loc.Current); }
        catch (System.Globalization.CultureNotFoundException) { culture = System.Globalization.CultureInfo.InvariantCulture; }
        return at.ToLocalTime().ToString("t", culture);
    }

    /// <summary>Four hours before the sign-in runs out — "Sign-in ends …" appears only inside this.</summary>
    internal static readonly TimeSpan SignInEndsWarning = TimeSpan.FromHours(4);

    public SettingsSyncViewModel(ISettingsSyncService sync, IConfigService config, IArmoryService? armory = null,
        Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.Now);
        _sync = sync;
        _config = config;
        _armory = armory;
        // The field is set directly so building the view model does not save the config or start a
        // refresh.
        _bindingsEnabled = config.Load().SettingsSyncBindingsEnabled;
        // A completed tick / dialog apply somewhere else on this machine refreshes us (same machine = one writer).
        _sync.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = SafeRefreshAsync());
    }

    /// <summary>
    /// The switch is saved to the launcher config first, then the breakdown is re-read so the rows
    /// match it.
    /// </summary>
    partial void OnBindingsEnabledChanged(bool value)
    {
        var cfg = _config.Load();
        cfg.SettingsSyncBindingsEnabled = value;
        _config.Save(cfg);
        _ = SafeRefreshAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => SafeRefreshAsync();

    /// <summary>Re-read the account breakdown right away.</summary>
    internal async Task SafeRefreshAsync()
    {
        // Each refresh takes a new generation; a refresh that finishes after a newer one started
        // (or after ShowForQa) drops its result, so an older, slower read never overwrites a newer
        // one.
        var generation = Interlocked.Increment(ref _refreshGeneration);
        IsBusy = true;
        try
        {
            // One 15-second budget covers both the overview read and the roster lookups; on
            // timeout the panel shows the Unavailable line rather than keeping stale rows.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var overview = await _sync.GetOverviewAsync(cts.Token);
            var names = overview.State == SyncOverviewState.Active
                ? await CharacterNamesAsync(overview, cts.Token)
                : new Dictionary<(string Slug, ulong GuidLow), string>();
            // The generation check comes after both awaits, since either can outlast a newer
            // refresh.
            if (generation != _refreshGeneration) return;
            Apply(overview, names);
        }
        catch (OperationCanceledException)
        {
            // A timed-out refresh must not leave the panel spinning.
            if (generation == _refreshGeneration) Apply(SyncOverview.Of(SyncOverviewState.Unavailable), new());
        }
        finally { if (generation == _refreshGeneration) IsBusy = false; }
    }

    /// <summary>QA / dev-only screenshot state: pin a synthetic overview over any refresh in flight, no network.</summary>
    internal void ShowForQa(SyncOverview overview)
    {
        // Bumping the generation makes any refresh already in flight discard its result, so the
        // pinned overview stays.
        Interlocked.Increment(ref _refreshGeneration);
        Apply(overview, new Dictionary<(string Slug, ulong GuidLow), string>());
        IsBusy = false;
    }

    private void Apply(SyncOverview overview, Dictionary<(string Slug, ulong GuidLow), string> names)
    {
        _overviewAccount = overview.Account;
        // Active with the On mode has no state line; only upload-only mode earns one.
        StateLine = overview.State switch
        {
            SyncOverviewState.LocallyOff => "",
            SyncOverviewState.SignedOut => Loc.T("Sync_Global_SignedOut"),
            SyncOverviewState.Paused => Loc.T("Sync_Global_Paused"),
            SyncOverviewState.Unavailable => Loc.T("Sync_Global_Unavailable"),
            _ => overview.Mode == SyncMode.UploadOnly ? Loc.T("Sync_Global_UploadOnly") : "",
        };
        var now = _now();
        // The sign-in line appears only while active and when the expiry is still ahead and at
        // most four hours away; e.g. at 14:00 an expiry of 17:30 shows, one of 18:30 or 13:59 does
        // not.
        SignInEndsLine = overview.State == SyncOverviewState.Active
            && overview.SignedInUntil is { } until && until > now && until - now <= SignInEndsWarning
            ? Loc.F("Sync_Global_SignInEnds", ClockTime(until))
            : "";
        // Rows are rebuilt rather than updated, so each row holds the mode and name map from the
        // same overview.
        Realms.Clear();
        foreach (var realm in overview.Realms) Realms.Add(new SyncRealmRowViewModel(this, realm, overview.Mode, names));
        HasConflict = overview.AnyConflict;
    }

    /// <summary>Resolve character guids to names from the cached armory roster of each realm this account syncs
    /// characters on.</summary>
    private async Task<Dictionary<(string Slug, ulong GuidLow), string>> CharacterNamesAsync(
        SyncOverview overview, CancellationToken ct)
    {
        var names = new Dictionary<(string Slug, ulong GuidLow), string>();
        if (_armory is null) return names;
        // Rosters are fetched only for realms with a character document, one realm at a time; a
        // failure other than cancellation in any of them escapes the refresh.
        foreach (var realm in overview.Realms.Where(r => r.Documents.Any(d => d.Key.IsCharacter)))
            foreach (var ch in (await _armory.GetCharactersAsync(realm.RealmSlug, ct)).Characters)
                if (ch.Guid > 0 && !string.IsNullOrWhiteSpace(ch.Name))
                    names[(realm.RealmSlug, (ulong)ch.Guid)] = ch.Name;
        return names;
    }

    /// <summary>
    /// Unlisted slugs show as they stand.
    /// </summary>
    internal static string RealmName(string slug) => slug switch
    {
        "elwynn" => "Elwynn",
        "barrens" => "Barrens",
        _ => slug,
    };

    internal static string Subject(SyncDocumentKey key, IReadOnlyDictionary<(string Slug, ulong GuidLow), string> names)
    {
        if (key.IsCharacter)
            return names.TryGetValue((key.RealmSlug, key.GuidLow), out var name)
                ? Loc.F("Sync_Subject_Character", FamilyName(key.Family), name, RealmName(key.RealmSlug))
                : Loc.F("Sync_Subject_UnknownCharacter", FamilyName(key.Family), RealmName(key.RealmSlug));
        return Loc.F("Sync_Subject_Account", FamilyName(key.Family), RealmName(key.RealmSlug));
    }

    internal static string FamilyName(string family) => family switch
    {
        "bindings" or "backup-bindings" => Loc.T("Sync_Family_Bindings"),
        "macros" or "backup-macros" => Loc.T("Sync_Family_Macros"),
        "config" => Loc.T("Sync_Family_Config"),
        "layout" => Loc.T("Sync_Family_Layout"),
        "chat" => Loc.T("Sync_Family_Chat"),
        "tts" => Loc.T("Sync_Family_Tts"),
        "flagged" => Loc.T("Sync_Family_Flagged"),
        "clickbindings" => Loc.T("Sync_Family_Clickbindings"),
        "cuf" => Loc.T("Sync_Family_Cuf"),
        _ => family,
    };

    /// <summary>"Choose which to keep" on a row with a conflict: open the conflict dialog on its first conflicting document.</summary>
    internal async Task OpenConflictAsync(SyncDocumentStatus doc, IReadOnlyDictionary<(string Slug, ulong GuidLow), string> names)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        SyncConflict? conflict;
        try { conflict = await _sync.GetConflictAsync(doc.Key, cts.Token); }
        catch (OperationCanceledException) { conflict = null; }
        // A null conflict, including a timed-out lookup, is treated as already resolved: the panel
        // refreshes and no dialog opens.
        if (conflict is null)
        {
            await SafeRefreshAsync();                      // the conflict already resolved elsewhere — reflect it
            return;
        }
        ConflictRequested?.Invoke(new SyncConflictViewModel(_sync, conflict, Subject(doc.Key, names)));
    }

    /// <summary>Settings sync history: open the dialog with every currently known document choice of the realm;
    /// the dialog's own selector is where the player picks one.</summary>
    internal void OpenHistory(RealmSyncStatus realm, SyncMode mode, IReadOnlyDictionary<(string Slug, ulong GuidLow), string> names)
    {
        var documents = realm.Documents.Select(d => new SyncDocumentChoice(d.Key, Subject(d.Key, names))).ToList();
        // Restore from history is offered only in the On mode, not in upload-only.
        HistoryRequested?.Invoke(new SyncHistoryViewModel(_sync, documents, mode == SyncMode.On, _overviewAccount));
    }

    /// <summary>History-row cell formatter: local time as "yyyy-MM-dd HH:mm".</summary>
    internal static string FormatTime(long unixMs)
    {
        var t = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        // The history cell uses a fixed pattern under the invariant culture, so it reads the same
        // in every UI language; only the time zone is local.
        return t.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>One realm row: state word, the conflict chooser when in conflict, and <b>Settings sync history</b>.</summary>
public sealed partial class SyncRealmRowViewModel : ObservableObject
{
    private readonly SettingsSyncViewModel _owner;
    private readonly RealmSyncStatus _realm;
    private readonly SyncMode _mode;
    private readonly IReadOnlyDictionary<(string Slug, ulong GuidLow), string> _names;

    public SyncRealmRowViewModel(SettingsSyncViewModel owner, RealmSyncStatus realm, SyncMode mode,
        IReadOnlyDictionary<(string Slug, ulong GuidLow), string> names)
    {
        _owner = owner;
        _realm = realm;
        _mode = mode;
        _names = names;
        Title = Loc.F("Sync_Realm_Title", SettingsSyncViewModel.RealmName(realm.RealmSlug));
        Status = realm.State switch
        {
            RealmSyncState.Saved => realm.Documents.Any(d => d.PendingHere) ? Loc.T("Sync_State_Pending") : Loc.T("Sync_State_Saved"),
            RealmSyncState.Conflict => Loc.T("Sync_State_Conflict"),
            _ => Loc.T("Sync_State_Nothing"),
        };
    }

    public string Title { get; }
    public string Status { get; }

    /// <summary>True only for a conflict row — the settings window opens the conflict dialog then.</summary>
    public bool CanChoose => _realm.State == RealmSyncState.Conflict;

    public bool HasHistory => _realm.Documents.Count > 0;

    [RelayCommand]
    private Task ChooseAsync()
    {
        // Only the first conflicting document opens; with none left the command does nothing.
        var doc = _realm.Documents.FirstOrDefault(d => d.InConflict);
        return doc is null ? Task.CompletedTask : _owner.OpenConflictAsync(doc, _names);
    }

    [RelayCommand]
    private void History() => _owner.OpenHistory(_realm, _mode, _names);
}
