/*
 * Builds fixed settings-sync data for device QA captures, backed by a private service that answers
 * every call at once from constants. One account document key and one realm slug are shared by the
 * overview, conflict and history objects, so the dialogs all describe the same document. Every
 * timestamp is an offset from a single Now taken once when the class initialises, so ages such as
 * "1 hour ago" stay stable within a run. The dialog factories hand that service to real view
 * models, so the screens run their own logic on frozen answers.
 */
using WowLauncher.Services.SettingsSync;
using WowLauncher.ViewModels;

namespace WowLauncher.Startup;

/// <summary>
/// Deterministic settings-sync data for the device QA captures: a frozen service and fixed
/// overview, conflict and history objects.
/// </summary>
internal static class SyncQa
{
    private const string RealmSlug = "elwynn";
    private const string AccountKey = "v1/classic-era-42597/bindings/account/elwynn/-/2";

    /// <summary>
    /// Read once when the class initialises; the offsets below are in milliseconds, for example
    /// 600_000 is 10 minutes, 3_600_000 is 1 hour, 259_200_000 is 3 days and 777_600_000 is 9 days.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Its event accessors drop handlers, so Changed never reaches a subscriber; its actions report
    /// Done and change nothing, so every later read returns the same data.
    /// </summary>
    private sealed class Service : ISettingsSyncService
    {
        public static readonly Service Instance = new();
        public string DeviceId => "00000000-0000-4000-8000-000000000000";
        public event Action? Changed { add { } remove { } }

        public Task<IReadOnlyDictionary<string, string>> PrepareProxyLaunchAsync(string proxyDataDir, CancellationToken ct) =>
            Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

        public Task<SyncOverview> GetOverviewAsync(CancellationToken ct) =>
            Task.FromResult(Overview("sync-saved"));

        public Task<SyncConflict?> GetConflictAsync(SyncDocumentKey key, CancellationToken ct) =>
            Task.FromResult<SyncConflict?>(null);

        /// <summary>
        /// Four revisions with r14 active; r14 names r9 as its source, and r13 is the same
        /// candidate the conflict overview and dialog use.
        /// </summary>
        public Task<SyncResult<SyncHistory>> GetHistoryAsync(SyncDocumentKey key, CancellationToken ct) =>
            Task.FromResult(SyncResult<SyncHistory>.Of(new SyncHistory(new[]
            {
                Rev("r14", "restore", "Linux", Now - 600_000, "r9"),
                Rev("r13", "conflict-candidate", "Linux", Now - 3_600_000),
                Rev("r12", "normal", "Windows", Now - 259_200_000),
                Rev("r9", "normal", "Linux", Now - 777_600_000)
            }, "r14")));

        public Task<SyncActionOutcome> KeepCandidateAsync(SyncConflict conflict, CancellationToken ct) =>
            Task.FromResult(SyncActionOutcome.Done);

        public Task<SyncActionOutcome> UseAccountVersionAsync(SyncDocumentKey key, string expectedAccount, CancellationToken ct) =>
            Task.FromResult(SyncActionOutcome.Done);

        public Task<SyncActionOutcome> RestoreRevisionAsync(SyncDocumentKey key, string revision, string expectedAccount, CancellationToken ct) =>
            Task.FromResult(SyncActionOutcome.Done);

        public void QueueUndo(SyncDocumentKey key, string? expectedAccount = null)
        {
        }
    }

    /// <summary>
    /// Only the arguments differ between revisions; length, hash and device id are fixed values.
    /// </summary>
    private static SyncRevisionDto Rev(string rev, string kind, string label, long at, string? from = null) => new()
    {
        Revision = rev,
        Kind = kind,
        DeviceLabel = label,
        CreatedAt = at,
        ByteLength = 78,
        RestoredFrom = from,
        Sha256 = new string('0', 64),
        DeviceId = "00000000-0000-4000-8000-000000000000"
    };

    public static SyncOverview Overview(string state)
    {
        var key = SyncDocumentKey.Parse(AccountKey);
        var head = new SyncDocumentHeadDto
        {
            Key = AccountKey,
            ActiveRevision = "r12",
            State = "active",
            UpdatedAt = Now
        };
        // Any state other than the three named ones, including the "sync-saved" the service
        // passes, falls to the default layout: one saved document on elwynn plus an empty barrens
        // realm.
        return state switch
        {
            "sync-paused" => SyncOverview.Of(SyncOverviewState.Paused),
            "sync-signedout" => SyncOverview.Of(SyncOverviewState.SignedOut),
            "sync-conflict" => new SyncOverview(SyncOverviewState.Active, SyncMode.On, new[]
            {
                new RealmSyncStatus(RealmSlug, RealmSyncState.Saved, new[]
                {
                    new SyncDocumentStatus(key, new SyncDocumentHeadDto
                    {
                        Key = AccountKey,
                        ActiveRevision = "r12",
                        State = "conflict",
                        ConflictCandidates = new List<string> { "r13" }
                    }, false)
                }),
                new RealmSyncStatus("barrens", RealmSyncState.NothingSaved, Array.Empty<SyncDocumentStatus>())
            }),
            _ => new SyncOverview(SyncOverviewState.Active, SyncMode.On, new[]
            {
                new RealmSyncStatus(RealmSlug, RealmSyncState.Saved,
                    new[] { new SyncDocumentStatus(key, head, false) }),
                new RealmSyncStatus("barrens", RealmSyncState.NothingSaved, Array.Empty<SyncDocumentStatus>())
            })
        };
    }

    public static SyncConflictViewModel ConflictDialog()
    {
        var key = SyncDocumentKey.Parse(AccountKey);
        var conflict = new SyncConflict(
            key,
            Rev("r12", "normal", "Windows", Now - 259_200_000),
            Rev("r13", "conflict-candidate", "Linux", Now - 3_600_000),
            true);
        return new SyncConflictViewModel(Service.Instance, conflict, "Classic Era on Elwynn");
    }

    public static SyncHistoryViewModel HistoryDialog(bool confirming)
    {
        var key = SyncDocumentKey.Parse(AccountKey);
        var vm = new SyncHistoryViewModel(
            Service.Instance,
            new[]
            {
                new SyncDocumentChoice(key, "Classic Era on Elwynn"),
            },
            restoreAllowed: true);
        // The continuation runs on the caller's synchronization context, so this must be called
        // from a thread that has one; the view model is returned before loading finishes.
        vm.LoadAsync().ContinueWith(_ =>
        {
            // With the four history revisions, index 2 is the third entry of the view model's
            // list; the count check skips the restore if fewer load.
            if (confirming && vm.Revisions.Count > 2)
            {
                vm.Revisions[2].RestoreCommand.Execute(null);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return vm;
    }
}
