/*
 * Drives a revision-history view for synced settings documents. Selecting a document loads its
 * revisions into rows, newest first. A row's Restore only marks it in Confirming, and
 * ConfirmRestoreAsync then calls the sync service and reloads on success. Loads and restores run
 * under their own timeouts, and a cancellation is treated as the service being unavailable. Status
 * carries the one user-facing message, which empties when a load succeeds.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Services.SettingsSync;

namespace WowLauncher.ViewModels;

public sealed partial class SyncHistoryViewModel : ViewModelBase
{
    private readonly ISettingsSyncService _sync;
    private readonly string? _ownerAccount;

    public event Action? CloseRequested;

    public SyncHistoryViewModel(
        ISettingsSyncService sync,
        IReadOnlyList<SyncDocumentChoice> documents,
        bool restoreAllowed,
        string? ownerAccount = null)
    {
        _sync = sync;
        _ownerAccount = ownerAccount;
        Documents = documents;
        RestoreAllowed = restoreAllowed;
        // Assigning the field skips OnSelectedDocumentChanged, so construction starts no load and
        // LoadAsync must be invoked separately.
        _selectedDocument = documents.FirstOrDefault();
    }

    public IReadOnlyList<SyncDocumentChoice> Documents { get; }
    /// <summary>
    /// The picker appears only when there are at least two documents to choose between.
    /// </summary>
    public bool ShowDocumentPicker => Documents.Count > 1;
    public bool RestoreAllowed { get; }
    public ObservableCollection<SyncRevisionRowViewModel> Revisions { get; } = new();

    [ObservableProperty] private SyncDocumentChoice? _selectedDocument;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasStatus))] private string _status = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsConfirming))]
    private SyncRevisionRowViewModel? _confirming;

    public bool HasStatus => Status.Length > 0;
    public bool IsConfirming => Confirming is not null;

    /// <summary>
    /// Each change starts a load without awaiting it. Overlapping loads are resolved by the
    /// staleness check inside LoadAsync.
    /// </summary>
    partial void OnSelectedDocumentChanged(SyncDocumentChoice? value) => _ = LoadAsync();

    [RelayCommand]
    internal async Task LoadAsync()
    {
        var doc = SelectedDocument;
        // Any pending confirmation and the old rows are dropped before the await, so they never
        // show against a different document.
        Confirming = null;
        Revisions.Clear();
        if (doc is null) return;
        SyncResult<SyncHistory> result;
        try
        {
            // The call is capped at 15 seconds, and a timeout falls into the Unavailable branch
            // below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            result = await _sync.GetHistoryAsync(doc.Key, cts.Token);
        }
        catch (OperationCanceledException)
        {
            result = SyncResult<SyncHistory>.Fail(SyncCallStatus.Unavailable);
        }
        // If the selection changed while the request was in flight, this result is discarded,
        // because the newer load owns the list.
        if (doc != SelectedDocument) return;
        if (!result.Ok || result.Value is null)
        {
            // Only SignedOut and Disabled get specific text. Any other failure, including a
            // successful call with no value, reads as unavailable.
            Status = result.Status switch
            {
                SyncCallStatus.SignedOut => Loc.T("Sync_Global_SignedOut"),
                SyncCallStatus.Disabled => Loc.T("Sync_Global_Paused"),
                _ => Loc.T("Sync_Global_Unavailable"),
            };
            return;
        }
        Status = "";
        // The lookup lets each row resolve RestoredFrom to its source's timestamp. ToDictionary
        // throws if two revisions share an id.
        var known = result.Value.Revisions.ToDictionary(x => x.Revision, x => x);
        // Rows are ordered by the value SettingsSyncService.RevisionNumber derives, highest first.
        foreach (var rev in result.Value.Revisions.OrderByDescending(x =>
                     SettingsSyncService.RevisionNumber(x.Revision)))
        {
            Revisions.Add(new SyncRevisionRowViewModel(
                this, rev, rev.Revision == result.Value.ActiveRevision, known));
        }
    }

    internal void AskToRestore(SyncRevisionRowViewModel row) => Confirming = row;

    [RelayCommand] private void CancelRestore() => Confirming = null;

    [RelayCommand]
    private async Task ConfirmRestoreAsync()
    {
        var row = Confirming;
        var doc = SelectedDocument;
        if (row is null || doc is null) return;
        // Clearing before the await closes the confirmation, and a repeated confirm then sees null
        // and returns.
        Confirming = null;
        SyncActionOutcome outcome;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            outcome = await _sync.RestoreRevisionAsync(doc.Key, row.Revision, _ownerAccount, cts.Token);
        }
        catch (OperationCanceledException)
        {
            outcome = SyncActionOutcome.Unavailable;
        }
        // On success LoadAsync resets Status to empty, which is why the restored message is set
        // again after the reload.
        Status = SyncConflictViewModel.ResultText(outcome, "Sync_Result_Restored");
        if (outcome == SyncActionOutcome.Done) await LoadAsync();
        if (outcome == SyncActionOutcome.Done) Status = Loc.T("Sync_Result_Restored");
    }

    [RelayCommand]
    private void Undo()
    {
        if (SelectedDocument is null) return;
        // The undo is only queued, so the status reports the request and not its completion.
        _sync.QueueUndo(SelectedDocument.Key, _ownerAccount);
        Status = Loc.T("Sync_Result_Undo");
    }

    [RelayCommand] private void Close() => CloseRequested?.Invoke();
}

public sealed partial class SyncRevisionRowViewModel : ObservableObject
{
    private readonly SyncHistoryViewModel _owner;

    public SyncRevisionRowViewModel(
        SyncHistoryViewModel owner,
        SyncRevisionDto rev,
        bool current,
        IReadOnlyDictionary<string, SyncRevisionDto> all)
    {
        _owner = owner;
        Revision = rev.Revision;
        When = SettingsSyncViewModel.FormatTime(rev.CreatedAt);
        Device = rev.DeviceLabel;
        Size = Loc.F("Sync_History_Bytes", rev.ByteLength.ToString(CultureInfo.CurrentCulture));
        IsCurrent = current;
        // Precedence is current, then conflict copy, then restore with a source found in this
        // history (showing the source's time), then plain restore, then no tag. For example, a
        // restore whose source is missing from the list gets the plain Restored label.
        Tag = current ? Loc.T("Sync_History_Current")
            : rev.Kind == "conflict-candidate" ? Loc.T("Sync_History_ConflictCopy")
            : rev.Kind == "restore" && rev.RestoredFrom is not null
              && all.TryGetValue(rev.RestoredFrom, out var source)
                ? Loc.F("Sync_History_RestoredFrom", SettingsSyncViewModel.FormatTime(source.CreatedAt))
            : rev.Kind == "restore" ? Loc.T("Sync_History_Restored")
            : "";
        // The active revision is never offered for restore, even when restoring is allowed.
        CanRestore = owner.RestoreAllowed && !current;
    }

    public string Revision { get; }
    public string When { get; }
    public string Device { get; }
    public string Size { get; }
    public string Tag { get; }
    public bool HasTag => Tag.Length > 0;
    public bool IsCurrent { get; }
    public bool CanRestore { get; }

    /// <summary>
    /// This only asks the owner for confirmation. The restore itself runs in ConfirmRestoreAsync.
    /// </summary>
    [RelayCommand] private void Restore() => _owner.AskToRestore(this);
}
