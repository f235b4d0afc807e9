using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WowLauncher.Services.Platform;

namespace WowLauncher.Services.SettingsSync;

/// <summary>The write side of settings sync. Every failure becomes a returned state or a log
/// line - the caller carries on and starts without sync rather than failing a launch.</summary>
public sealed class SettingsSyncService : ISettingsSyncService
{
    /// <summary>Environment hand-over names, therefore fixed: either all of them are set or all
    /// of them are empty.</summary>
    public const string EnvBase = "ST_SYNC_BASE";
    public const string EnvToken = "ST_SYNC_TOKEN";
    public const string EnvDeviceId = "ST_SYNC_DEVICE_ID";
    public const string EnvDeviceLabel = "ST_SYNC_DEVICE_LABEL";
    public const string EnvLauncherVersion = "ST_SYNC_LAUNCHER_VERSION";

    /// <summary>The realm whose row the overview shows - an account document there wins over
    /// its legacy copy.</summary>
    public const string OverviewRealmSlug = "elwynn";
    public const string LegacyRealmSlug = "barrens";

    /// <summary>
    /// The order matches the keys of the dictionary handed to the proxy; NoSync builds its keys
    /// from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> EnvNames =
        [EnvBase, EnvToken, EnvDeviceId, EnvDeviceLabel, EnvLauncherVersion];

    /// <summary>How long a launch waits for the capability answer before starting without sync.</summary>
    public static readonly TimeSpan LaunchBudget = TimeSpan.FromSeconds(3);

    /// <summary>How long a launch waits for the token renewal; running out of it does not stop
    /// the launch.</summary>
    public static readonly TimeSpan RenewBudget = TimeSpan.FromSeconds(2);

    public static readonly IReadOnlyList<string> RealmSlugs = [OverviewRealmSlug, LegacyRealmSlug];

    private readonly ISettingsSyncClient _client;
    private readonly IConfigService _config;
    private readonly ILauncherAuthService _auth;
    private readonly IGameProcessDetector _detector;
    private readonly PendingSyncStore _pending;
    private readonly ModernAccountDataFiles _files;
    private readonly IReadOnlyList<SyncDescriptor> _descriptors;
    private readonly Func<string> _syncBase;
    private readonly string _launcherVersion;
    private readonly string _deviceLabel;
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _budget;
    private readonly Func<bool> _proxyRunning;
    private readonly TimeSpan _lockWait;
    private readonly Serilog.ILogger _log;

    public event Action? Changed;

    public SettingsSyncService(
        ISettingsSyncClient client,
        IConfigService config,
        ILauncherAuthService auth,
        IGameProcessDetector detector,
        PendingSyncStore pending,
        Func<string> syncBase,
        string launcherVersion,
        Serilog.ILogger log,
        ModernAccountDataFiles? files = null,
        string? deviceLabel = null,
        Func<DateTimeOffset>? now = null,
        TimeSpan? budget = null,
        Func<bool>? proxyRunning = null,
        TimeSpan? lockWait = null,
        IReadOnlyList<SyncDescriptor>? descriptors = null)
    {
        _descriptors = descriptors ?? SyncDescriptors.All;
        _proxyRunning = proxyRunning ?? ProxyProcesses.AnyRunning;
        _lockWait = lockWait ?? AccountDataLock.DefaultWait;
        _client = client;
        _config = config;
        _auth = auth;
        _detector = detector;
        _pending = pending;
        _syncBase = syncBase;
        _launcherVersion = launcherVersion;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _files = files ?? new ModernAccountDataFiles(_now);
        _deviceLabel = deviceLabel ?? DefaultDeviceLabel();
        _budget = budget ?? LaunchBudget;
        _log = log.ForContext<SettingsSyncService>();
    }

    public static string DefaultDeviceLabel()
    {
        if (OperatingSystem.IsWindows()) return "Windows";
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsLinux()) return "Linux";
        return "Computer";
    }

    /// <summary>The stored UUID must stay canonical whatever is in the config; anything else is
    /// replaced like a missing one.</summary>
    public string DeviceId
    {
        get
        {
            var cfg = _config.Load();
            // The round trip rejects other Guid forms, for example upper-case digits or braces, so
            // only the lower-case hyphenated form is kept.
            if (IsCanonicalUuid(cfg.SettingsSyncDeviceId))
                return cfg.SettingsSyncDeviceId;
            // Persisted at once so every later read, including the one in the launch environment,
            // returns the same id.
            cfg.SettingsSyncDeviceId = Guid.NewGuid().ToString("D");
            _config.Save(cfg);
            return cfg.SettingsSyncDeviceId;
        }
    }

    internal static bool IsCanonicalUuid(string? s)
        => s != null && Guid.TryParseExact(s, "D", out var g) && s == g.ToString("D");

    /// <summary>
    /// Every name is present with a null value, so the caller can clear any value left over from an
    /// earlier start.
    /// </summary>
    private static IReadOnlyDictionary<string, string?> NoSync()
        => EnvNames.ToDictionary(n => n, _ => (string?)null);

    /// <summary>Prepares the environment for a realm proxy launch; never holds the launch up
    /// beyond the start budget.</summary>
    public async Task<IReadOnlyDictionary<string, string?>> PrepareProxyLaunchAsync(string proxyDataDir, CancellationToken ct)
    {
        try
        {
            // The renewal is bounded and its timeout must not cost the launch.
            using (var renew = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The renewal gets its own shorter budget; only a timeout is swallowed here, while
                // a cancellation by the caller falls through to the outer rethrow.
                renew.CancelAfter(RenewBudget);
                try { await _auth.RefreshAsync(renew.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            }

            var cfg = _config.Load();
            var token = _auth.CurrentToken;
            var account = _auth.CurrentAccount;
            if (!cfg.SettingsSyncBindingsEnabled || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(account))
                return NoSync();
            if (!HttpSettingsSyncClient.IsAllowedSyncBase(_syncBase(), allowLoopback: null))
            {
                _log.Warning("Settings sync: the configured API address is not Zaldano; starting without sync");
                return NoSync();
            }
            var epoch = _auth.SessionEpoch;

            // Captured after the capability check so the later checks compare against this exact
            // session: a sign-out, an account switch (compared case-insensitively) or sync being
            // turned off in the config while the launch waits all make the start go on without
            // sync.
            bool ValidUntilCompletion()
                => _auth.SessionEpoch == epoch
                   && _auth.CurrentToken != null
                   && string.Equals(_auth.CurrentAccount, account, StringComparison.OrdinalIgnoreCase)
                   && _config.Load().SettingsSyncBindingsEnabled;

            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(_budget);
            SyncResult<SyncCapability> cap;
            try { cap = await _client.GetCapabilitiesAsync(token, budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _log.Information("Settings sync: no answer within the start budget, starting without sync");
                return NoSync();
            }

            if (cap.Ok && cap.Value != null && cap.Value.AnyActive(_descriptors))
            {
                // Uses the budget token, so queued writes share the same start budget as the
                // capability call; when it runs out the loop stops and the entries stay queued.
                await ApplyQueuedAsync(proxyDataDir, account, cap.Value, token, ValidUntilCompletion, budget.Token).ConfigureAwait(false);
                if (budget.IsCancellationRequested)
                {
                    // The queued actions keep their place and apply on a later start.
                    _log.Information("Settings sync: start budget used up, starting without sync");
                    return NoSync();
                }
                // Checked again after the writes: the environment must never hand the proxy a
                // token from a session that ended while queued changes were applied.
                if (!ValidUntilCompletion()) return NoSync();
                _log.Information("Settings sync for this start: {Mode}", cap.Value.Mode);
                return new Dictionary<string, string?>
                {
                    [EnvBase] = _syncBase(),
                    [EnvToken] = token,
                    [EnvDeviceId] = DeviceId,
                    [EnvDeviceLabel] = _deviceLabel,
                    [EnvLauncherVersion] = _launcherVersion,
                };
            }

            // Off or unanswered: the queued entries are tried under the off capability, then
            // the launch goes on without sync.
            _log.Information("Settings sync for this start: off ({Status})", cap.Status);
            // Still the budget token: even with sync off, the queued entries may only use what is
            // left of the start budget.
            await ApplyQueuedAsync(proxyDataDir, account, SyncCapability.Off, token, ValidUntilCompletion, budget.Token).ConfigureAwait(false);
            return NoSync();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.Warning(ex, "Settings sync preparation failed; starting without sync");
            return NoSync();
        }
    }

    /// <summary>Applies the queued actions of this account to the realm directories; nothing is
    /// written while a game client or realm proxy runs.</summary>
    internal async Task ApplyQueuedAsync(
        string dataDir, string account, SyncCapability cap, string token, Func<bool> stillValid, CancellationToken ct)
    {
        var queued = _pending.All().Where(a => string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase)).ToList();
        if (queued.Count == 0) return;

        // Never under a running game client (its save rewrites these files) nor under a
        // running proxy.
        if (_detector.IsGameRunning(_config.Load().WowExecutablePath) || _proxyRunning())
        {
            _log.Information("Settings sync: a game client or realm proxy is running, queued changes wait");
            return;
        }

        var changed = false;
        foreach (var action in queued)
        {
            // Unknown entries are dropped, never applied.
            var key = SyncDocumentKey.Parse(action.Key, _descriptors);
            // An entry whose key no longer parses against the descriptors is removed from the
            // queue, so it cannot block later starts.
            if (key == null) { _pending.Done(action); continue; }
            // The session or the sync setting may have changed since the list was taken.
            if (!stillValid()) break;
            try
            {
                if (action.Kind == PendingSyncKind.UndoLocal)
                {
                    // Local only: an undo needs no server.
                    var undoDirs = ModernAccountDataFiles.RealmDirectories(dataDir, account, key);
                    if (!await UnderLockAsync(undoDirs, key, stillValid, ct,
                            () => { foreach (var d in undoDirs) _files.UndoLast(d, key); }).ConfigureAwait(false)) break;
                    _pending.Done(action);
                    changed = true;
                    continue;
                }

                // Skipped rather than removed: a family that is not restorable now keeps its entry
                // for a start where it is.
                if (!cap.RestoreAllowed(key.Descriptor.SwitchFamily)) continue;
                ct.ThrowIfCancellationRequested();
                var head = await _client.GetActiveAsync(token, key, ct).ConfigureAwait(false);
                // The document no longer exists on the server, so the entry cannot ever be applied
                // and is dropped.
                if (head.Status == SyncCallStatus.NotFound) { _pending.Done(action); changed = true; continue; }
                // Any other failed call keeps the entry for a later start.
                if (!head.Ok || head.Value == null) continue;

                // The queued revision is the lower bound: a server head older than what the user
                // chose, for example r7 against a queued r9, is refused.
                var payload = VerifiedPayload(head.Value, key, action.Revision);
                if (payload == null)
                {
                    _log.Warning("Settings sync: the account version failed its checks; nothing was replaced");
                    continue;
                }
                var dirs = ModernAccountDataFiles.RealmDirectories(dataDir, account, key);
                if (!await UnderLockAsync(dirs, key, stillValid, ct,
                        () => { foreach (var d in dirs) _files.Replace(d, key, payload); }).ConfigureAwait(false)) break;
                _pending.Done(action);
                changed = true;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _log.Warning("Settings sync: a queued change could not be written: {Kind}", ex.GetType().Name);
            }
        }
        // Raised once after the loop, and only when an entry was actually applied or dropped as
        // not found.
        if (changed) Changed?.Invoke();
    }

    /// <summary>Writes happen under a shared account file lock so a value restored early can
    /// never land in the middle of a realm proxy read-modify-write; a locked file - or a proxy
    /// with a save still pending in it - means the value waits in the queue instead.</summary>
    private async Task<bool> UnderLockAsync(
        IReadOnlyList<string> dirs, SyncDocumentKey key, Func<bool> stillValid,
        CancellationToken ct, Action write)
    {
        // All directories are locked together, so either every realm directory receives the write
        // or none does.
        using var locks = await AccountDataLock.TryAcquireAllAsync(dirs, _lockWait, ct).ConfigureAwait(false);
        if (locks == null)
        {
            _log.Information(AccountDataLock.FileLockingDisabled
                ? "Settings sync: file locking is turned off for this launcher (DOTNET_SYSTEM_IO_DISABLEFILELOCKING), queued changes wait"
                : "Settings sync: the realm proxy is writing these files, queued changes wait");
            return false;
        }
        // The account may have changed during the lock wait or a game may have started:
        // neither may receive a restore.
        if (!stillValid() || ct.IsCancellationRequested || _detector.IsGameRunning(_config.Load().WowExecutablePath) || _proxyRunning())
            return false;
        // A save the realm proxy has not yet written waits for a later start.
        if (dirs.Any(d => ModernAccountDataFiles.HasProxySaveWaiting(d, key)))
        {
            _log.Information("Settings sync: the realm proxy still has a save to write here, queued changes wait");
            return false;
        }
        // Runs while the locks are held; they are released when the method returns.
        write();
        return true;
    }

    /// <summary>The file to write, or null when the version is not trustworthy: it must decode,
    /// match the stated length and SHA-256, pass the content check, and not be older than
    /// <paramref name="notOlderThan"/>.</summary>
    internal static byte[]? VerifiedPayload(SyncRevisionDto rev, SyncDocumentKey key, string? notOlderThan)
    {
        if (rev.PayloadB64 == null) return null;
        // A revision name that does not parse counts as -1, so with a valid lower bound an
        // unparsable head is refused.
        if (notOlderThan != null && RevisionNumber(rev.Revision) < RevisionNumber(notOlderThan)) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(rev.PayloadB64); }
        catch (FormatException) { return null; }
        // The length is compared before hashing so a truncated payload is rejected cheaply.
        if (bytes.Length != rev.ByteLength) return null;
        // Ordinal comparison: the stated SHA-256 must match the computed text exactly, including
        // letter case.
        if (!string.Equals(ModernAccountDataFiles.Sha256(bytes), rev.Sha256, StringComparison.Ordinal)) return null;
        if (!ModernAccountDataFiles.IsValid(key, bytes)) return null;
        return bytes;
    }

    /// <summary>"r12" -> 12; -1 for anything that is not a revision name.</summary>
    internal static long RevisionNumber(string? rev)
        => rev != null && rev.Length > 1 && rev[0] == 'r'
           && long.TryParse(rev.AsSpan(1), System.Globalization.NumberStyles.None,
               System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n : -1;

    /// <summary>Settings page and account tab. Not being signed in is a state rather than a
    /// failure.</summary>
    public async Task<SyncOverview> GetOverviewAsync(CancellationToken ct)
    {
        if (!_config.Load().SettingsSyncBindingsEnabled) return SyncOverview.Of(SyncOverviewState.LocallyOff);
        var token = _auth.CurrentToken;
        var account = _auth.CurrentAccount;
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(account)) return SyncOverview.Of(SyncOverviewState.SignedOut);

        var cap = await _client.GetCapabilitiesAsync(token, ct).ConfigureAwait(false);
        if (cap.Status == SyncCallStatus.SignedOut) return SyncOverview.Of(SyncOverviewState.SignedOut);
        if (!cap.Ok || cap.Value == null) return SyncOverview.Of(SyncOverviewState.Unavailable);
        if (!cap.Value.AnyActive(_descriptors)) return SyncOverview.Of(SyncOverviewState.Paused);

        var docs = await _client.ListDocumentsAsync(token, ct).ConfigureAwait(false);
        if (docs.Status == SyncCallStatus.SignedOut) return SyncOverview.Of(SyncOverviewState.SignedOut);
        if (docs.Status == SyncCallStatus.Disabled) return SyncOverview.Of(SyncOverviewState.Paused);
        if (!docs.Ok || docs.Value == null) return SyncOverview.Of(SyncOverviewState.Unavailable);
        // Rows with an unknown key or without an active revision are not shown.
        var documents = docs.Value
            .Select(h => (Key: SyncDocumentKey.Parse(h.Key, _descriptors), Head: h))
            .Where(d => d.Key != null && d.Head.ActiveRevision != null)
            .Select(d => new SyncDocumentStatus(d.Key!, d.Head, _pending.Has(account, d.Key!.Key)))
            .ToList();
        // Only one row is built: legacy-realm documents are folded into the overview realm, and
        // documents of other realms are dropped by the fold.
        var realms = new List<RealmSyncStatus> { RealmRow(OverviewRealmSlug, FoldLegacyRealmDocuments(documents)) };
        return new SyncOverview(SyncOverviewState.Active, cap.Value.Mode, realms, account, _auth.CurrentExpiresAt);
    }

    /// <summary>Overview-realm and character documents always stay; a legacy-realm document
    /// gives way to an overview-realm account document of the same family and type, and
    /// documents of any other realm are left out.</summary>
    internal static IReadOnlyList<SyncDocumentStatus> FoldLegacyRealmDocuments(IEnumerable<SyncDocumentStatus> docs)
    {
        var list = docs.ToList();
        // Built from overview-realm account documents only; character documents never hide a
        // legacy copy.
        var accountDocuments = list
            .Where(d => d.Key.RealmSlug == OverviewRealmSlug && !d.Key.IsCharacter)
            .Select(d => FamilyKey(d.Key))
            .ToHashSet();
        // The && binds tighter than ||, so the containment test applies only to the legacy-realm
        // branch.
        return list.Where(d => d.Key.RealmSlug == OverviewRealmSlug
                               || d.Key.IsCharacter
                               || d.Key.RealmSlug == LegacyRealmSlug && !accountDocuments.Contains(FamilyKey(d.Key)))
            .ToList();
    }

    /// <summary>
    /// Family and type segment together; a document of the same family but another type does not
    /// hide the legacy one.
    /// </summary>
    internal static (string, string) FamilyKey(SyncDocumentKey k)
        => (k.Descriptor.Family, k.Descriptor.TypeSegment);

    private static RealmSyncStatus RealmRow(string slug, IEnumerable<SyncDocumentStatus> documents)
    {
        // false sorts before true, so account documents come first, then character documents, each
        // in ordinal key order.
        var list = documents
            .OrderBy(d => d.Key.IsCharacter)
            .ThenBy(d => d.Key.Key, StringComparer.Ordinal)
            .ToList();
        // A single conflicting document marks the whole realm as in conflict.
        var state = list.Count == 0
            ? RealmSyncState.NothingSaved
            : list.Any(d => d.InConflict) ? RealmSyncState.Conflict : RealmSyncState.Saved;
        return new RealmSyncStatus(slug, state, list);
    }

    /// <summary>Reads one settings document for the conflict dialog: the active revision, the
    /// candidates, and whether a candidate was pushed from this very device.</summary>
    public async Task<SyncConflict?> GetConflictAsync(SyncDocumentKey key, CancellationToken ct)
    {
        var token = _auth.CurrentToken;
        if (string.IsNullOrEmpty(token)) return null;
        var docs = await _client.ListDocumentsAsync(token, ct).ConfigureAwait(false);
        var head = docs.Value?.FirstOrDefault(h => h.Key == key.Key);
        // The state is compared with the literal "conflict"; any other state, or a conflict
        // without candidates, means no dialog.
        if (head == null || head.State != "conflict" || head.ActiveRevision == null || head.ConflictCandidates is not { Count: > 0 })
            return null;

        var revs = await _client.ListRevisionsAsync(token, key, ct).ConfigureAwait(false);
        if (!revs.Ok || revs.Value == null)
            return null;
        var active = revs.Value.FirstOrDefault(r => r.Revision == head.ActiveRevision);
        var candidates = revs.Value.Where(r => head.ConflictCandidates.Contains(r.Revision)).ToList();
        if (active == null || candidates.Count == 0)
            return null;

        // The most recent candidate from this very device wins; otherwise the most recent one
        // overall - "most recent" means a larger revision number, i.e. the later push.
        var here = DeviceId;
        // MaxBy returns null on an empty sequence, which is how the fallback to the newest
        // candidate overall is chosen.
        var own = candidates.Where(c => c.DeviceId == here).MaxBy(c => RevisionNumber(c.Revision));
        // Cannot be null here because candidates has at least one element.
        var other = own ?? candidates.MaxBy(c => RevisionNumber(c.Revision))!;
        return new SyncConflict(key, active, other, own != null, _auth.CurrentAccount);
    }

    /// <summary>The revisions of one document together with its active revision.</summary>
    public async Task<SyncResult<SyncHistory>> GetHistoryAsync(SyncDocumentKey key, CancellationToken ct)
    {
        var token = _auth.CurrentToken;
        if (string.IsNullOrEmpty(token))
            return SyncResult<SyncHistory>.Fail(SyncCallStatus.SignedOut);
        var list = await _client.ListDocumentsAsync(token, ct).ConfigureAwait(false);
        if (!list.Ok || list.Value == null)
            return SyncResult<SyncHistory>.Fail(list.Ok ? SyncCallStatus.Unavailable : list.Status);
        var revs = await _client.ListRevisionsAsync(token, key, ct).ConfigureAwait(false);
        if (!revs.Ok || revs.Value == null)
            return SyncResult<SyncHistory>.Fail(revs.Ok ? SyncCallStatus.Unavailable : revs.Status);
        return SyncResult<SyncHistory>.Of(new SyncHistory(revs.Value, list.Value.FirstOrDefault(h => h.Key == key.Key)?.ActiveRevision));
    }

    private Session? Capture(string? expectedAccount)
    {
        var token = _auth.CurrentToken;
        var account = _auth.CurrentAccount;
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(account)) return null;
        if (expectedAccount != null && !string.Equals(expectedAccount, account, StringComparison.OrdinalIgnoreCase)) return null;
        return new Session(token, account, _auth.SessionEpoch);
    }

    private bool Still(Session s)
        => _auth.SessionEpoch == s.Epoch
           && _auth.CurrentToken != null
           && string.Equals(_auth.CurrentAccount, s.Account, StringComparison.OrdinalIgnoreCase);

    /// <summary>Makes the candidate the document's current revision on the server, checked
    /// against the active revision the dialog showed.</summary>
    public async Task<SyncActionOutcome> KeepCandidateAsync(SyncConflict conflict, CancellationToken ct)
    {
        // The dialog's owner account must still be signed in; a conflict read for another account
        // is never resolved by this one.
        if (Capture(conflict.OwnerAccount) is not { } session) return SyncActionOutcome.SignedOut;
        // The active revision the dialog showed is the precondition, so a newer push in the
        // meantime makes the server refuse the restore.
        var (outcome, doc) = await RestoreOnServerAsync(session, conflict.Key, conflict.Candidate!.Revision, conflict.Account!.Revision, ct).ConfigureAwait(false);
        if (outcome == SyncActionOutcome.Done) Changed?.Invoke();
        return outcome;
    }

    /// <summary>Takes the account's active version: an open conflict is first settled on the
    /// server in favour of the active revision, then the local files are queued to receive it.</summary>
    public async Task<SyncActionOutcome> UseAccountVersionAsync(SyncDocumentKey key, string? expectedAccount, CancellationToken ct)
    {
        if (Capture(expectedAccount) is not { } session) return SyncActionOutcome.SignedOut;
        var docs = await _client.ListDocumentsAsync(session.Token, ct).ConfigureAwait(false);
        // Checked after every awaited call, because the session can end while the call is in
        // flight.
        if (!Still(session)) return SyncActionOutcome.SignedOut;
        if (!docs.Ok || docs.Value == null) return Map(docs.Status);
        var head = docs.Value.FirstOrDefault(h => h.Key == key.Key);
        if (head?.ActiveRevision == null) return SyncActionOutcome.ChangedElsewhere;
        var revision = head.ActiveRevision;
        if (head.State == "conflict")
        {
            // Restoring the active revision onto itself settles the conflict without changing the
            // content.
            var restored = await RestoreOnServerAsync(session, key, head.ActiveRevision, head.ActiveRevision, ct).ConfigureAwait(false);
            if (restored.Outcome != SyncActionOutcome.Done) return restored.Outcome;
            // The server's answer may name a new revision for the restore; that is the one queued,
            // with the prior active revision as fallback.
            revision = restored.Doc?.ActiveRevision ?? revision;
        }
        if (!Still(session)) return SyncActionOutcome.SignedOut;
        // Only queued here; the files change on the next start that passes the checks in
        // ApplyQueuedAsync.
        Queue(key, session.Account, PendingSyncKind.UseAccount, revision);
        return SyncActionOutcome.Done;
    }

    /// <summary>Restores one revision of the history: the restore on the server first (checked
    /// against the active revision), then - after re-confirming the session - the local write
    /// is queued.</summary>
    public async Task<SyncActionOutcome> RestoreRevisionAsync(SyncDocumentKey key, string revision, string? expectedAccount, CancellationToken ct)
    {
        if (Capture(expectedAccount) is not { } session) return SyncActionOutcome.SignedOut;
        var docs = await _client.ListDocumentsAsync(session.Token, ct).ConfigureAwait(false);
        if (!Still(session)) return SyncActionOutcome.SignedOut;
        if (!docs.Ok || docs.Value == null) return Map(docs.Status);
        var head = docs.Value.FirstOrDefault(h => h.Key == key.Key);
        if (head?.ActiveRevision == null) return SyncActionOutcome.ChangedElsewhere;
        // Restoring the active revision needs no server call.
        var target = head.ActiveRevision;
        // Comparison is ordinal and exact, so a differently written name for the same revision
        // still goes to the server.
        if (revision != head.ActiveRevision)
        {
            var restored = await RestoreOnServerAsync(session, key, revision, head.ActiveRevision, ct).ConfigureAwait(false);
            if (restored.Outcome != SyncActionOutcome.Done) return restored.Outcome;
            target = restored.Doc?.ActiveRevision ?? target;
        }
        if (!Still(session)) return SyncActionOutcome.SignedOut;
        Queue(key, session.Account, PendingSyncKind.UseAccount, target);
        return SyncActionOutcome.Done;
    }

    /// <summary>Queues a local undo of the last applied version for the next start.</summary>
    public void QueueUndo(SyncDocumentKey key, string? expectedAccount = null)
    {
        // Without a matching session nothing is queued and the caller is not told.
        if (Capture(expectedAccount) is not { } session) return;
        Queue(key, session.Account, PendingSyncKind.UndoLocal, null);
    }

    /// <summary>
    /// Changed is raised on every queue call so the status views pick up the pending marker.
    /// </summary>
    private void Queue(SyncDocumentKey key, string account, PendingSyncKind kind, string? revision)
    {
        _pending.Put(new PendingSyncAction
        {
            Key = key.Key, Kind = kind, Revision = revision,
            Account = account, QueuedAt = _now().ToUnixTimeMilliseconds(),
        });
        Changed?.Invoke();
    }

    /// <summary>One restore on the server for this session, checked against the revision the
    /// caller last saw.</summary>
    private async Task<(SyncActionOutcome Outcome, SyncDocumentHeadDto? Doc)> RestoreOnServerAsync(
        Session session, SyncDocumentKey key, string from, string ifMatch, CancellationToken ct)
    {
        if (!Still(session)) return (SyncActionOutcome.SignedOut, null);
        // Each call sends a new GUID, so a retry by the caller is a separate request rather than a
        // repeat of this one.
        var restored = await _client.RestoreAsync(session.Token, key, from, ifMatch,
            Guid.NewGuid().ToString("D"), DeviceId, _deviceLabel, ct).ConfigureAwait(false);
        return (restored.Ok ? SyncActionOutcome.Done : Map(restored.Status), restored.Value);
    }

    private static SyncActionOutcome Map(SyncCallStatus s) => s switch
    {
        SyncCallStatus.Ok => SyncActionOutcome.Done,
        SyncCallStatus.SignedOut => SyncActionOutcome.SignedOut,
        SyncCallStatus.Disabled => SyncActionOutcome.Paused,
        SyncCallStatus.Conflict or SyncCallStatus.NotFound => SyncActionOutcome.ChangedElsewhere,
        _ => SyncActionOutcome.Unavailable,
    };

    /// <summary>
    /// The epoch separates two sign-ins of the same account with the same token value from each
    /// other.
    /// </summary>
    private readonly record struct Session(string Token, string Account, long Epoch);
}
