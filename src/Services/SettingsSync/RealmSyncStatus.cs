/*
 * Immutable records pairing a realm's sync state with the status of each of its documents.
 */
using System.Collections.Generic;

namespace WowLauncher.Services.SettingsSync;

public sealed record SyncDocumentStatus(
    SyncDocumentKey Key,
    SyncDocumentHeadDto Head,
    bool PendingHere)
{
    /// <summary>
    /// Uses ordinal, case-sensitive string equality, so only the exact value "conflict" counts.
    /// </summary>
    public bool InConflict => Head.State == "conflict";
}

public sealed record RealmSyncStatus(
    string RealmSlug,
    RealmSyncState State,
    IReadOnlyList<SyncDocumentStatus> Documents);
