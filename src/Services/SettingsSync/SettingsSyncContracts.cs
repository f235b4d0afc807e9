/*
 * Contracts for settings sync. A high-level service prepares proxy launches, reports an overview,
 * conflicts and history, applies the user's choices, and exposes a Changed event. A token-based
 * client lists documents and revisions and restores them, with results wrapped in SyncResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WowLauncher.Services.SettingsSync;

public interface ISettingsSyncService
{
    /// <summary>
    /// Returns a string-to-string map built for the given proxy data directory.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> PrepareProxyLaunchAsync(string proxyDataDir, CancellationToken ct);
    Task<SyncOverview> GetOverviewAsync(CancellationToken ct);
    Task<SyncConflict?> GetConflictAsync(SyncDocumentKey key, CancellationToken ct);
    Task<SyncResult<SyncHistory>> GetHistoryAsync(SyncDocumentKey key, CancellationToken ct);
    Task<SyncActionOutcome> KeepCandidateAsync(SyncConflict conflict, CancellationToken ct);
    Task<SyncActionOutcome> UseAccountVersionAsync(SyncDocumentKey key, string expectedAccount, CancellationToken ct);
    Task<SyncActionOutcome> RestoreRevisionAsync(SyncDocumentKey key, string revision, string expectedAccount, CancellationToken ct);
    /// <summary>
    /// QueueUndo is synchronous, unlike the other actions, and its expectedAccount is optional.
    /// </summary>
    void QueueUndo(SyncDocumentKey key, string? expectedAccount = null);
    string DeviceId { get; }
    event Action Changed;
}

public interface ISettingsSyncClient
{
    Task<SyncResult<SyncCapability>> GetCapabilitiesAsync(string token, CancellationToken ct);
    Task<SyncResult<IReadOnlyList<SyncDocumentHeadDto>>> ListDocumentsAsync(string token, CancellationToken ct);
    Task<SyncResult<IReadOnlyList<SyncRevisionDto>>> ListRevisionsAsync(string token, SyncDocumentKey key, CancellationToken ct);
    Task<SyncResult<SyncRevisionDto>> GetActiveAsync(string token, SyncDocumentKey key, CancellationToken ct);
    /// <summary>
    /// Besides the revision to restore from, the caller passes ifMatch, an upload id and device
    /// details, all of which are nullable.
    /// </summary>
    Task<SyncResult<SyncDocumentHeadDto>> RestoreAsync(string token, SyncDocumentKey key, string fromRevision, string? ifMatch,
        string? clientUploadId, string? deviceId, string? deviceLabel, CancellationToken ct);
}

public enum RealmSyncState { NothingSaved, Saved, Conflict }

public enum PendingSyncKind { UseAccount, UndoLocal }
