using System;
using System.Collections.Generic;
using System.Linq;

namespace WowLauncher.Services.SettingsSync;

/// <summary>
/// Everything the Addons → Sync page reads in one load: the overall state,
/// the effective sync mode, one status per realm/prefix this computer has
/// seen, and — when known — who owns the account right now.
/// </summary>
public sealed record SyncOverview(
    SyncOverviewState State,
    SyncMode Mode,
    IReadOnlyList<RealmSyncStatus> Realms,
    string? Account = null,
    DateTimeOffset? SignedInUntil = null)
{
    /// <summary>An overview with the given state and nothing per realm to show.</summary>
    public static SyncOverview Of(SyncOverviewState state) =>
        new(state, SyncMode.Off, Array.Empty<RealmSyncStatus>());

    /// <summary>Any realm or prefix value held back by a conflict.</summary>
    public bool AnyConflict => Realms.Any(r => r.State == RealmSyncState.Conflict);
}

/// <summary>
/// A loaded per-document history: its revisions and the active one
/// (<c>null</c> when none is recorded yet).
/// </summary>
public sealed record SyncHistory(
    IReadOnlyList<SyncRevisionDto> Revisions,
    string? ActiveRevision);

/// <summary>
/// One entry to resolve, with both sides of its collision recorded:
///
/// - account revision: this document's current revision on the account,
///   may be <c>null</c> when the document is new;
/// - candidate revision: this computer's own last-known revision, may be
///   <c>null</c> when this computer has no record yet;
/// - <see cref="CandidateIsThisComputer"/>: true when the candidate is
///   this device's own answer;
/// - the owner account, when the document belongs to a different account;
///   <c>null</c> otherwise.
/// </summary>
public sealed record SyncConflict(
    SyncDocumentKey Key,
    SyncRevisionDto? Account,
    SyncRevisionDto? Candidate,
    bool CandidateIsThisComputer,
    string? OwnerAccount = null);
