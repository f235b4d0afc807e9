/*
 * Presents one settings-sync conflict between a candidate version and the account's version, and
 * sends the user's decision to the sync service. The constructor builds all display text once from
 * the conflict. Each decision command calls the service through a shared timeout wrapper, then
 * Show turns the outcome into result text and decides whether further decisions stay allowed.
 * Later closes the dialog without sending anything.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Services.SettingsSync;

namespace WowLauncher.ViewModels;

/// <summary>
/// One pending conflict between two concrete versions, settled by one
/// explicit decision of the account.
/// </summary>
public sealed partial class SyncConflictViewModel : ViewModelBase
{
    private readonly ISettingsSyncService _sync;
    private readonly SyncConflict _conflict;

    /// <summary>Closes the owning dialog.</summary>
    public event Action? CloseRequested;

    /// <summary>
    /// The subject is inserted into the body text; the candidate label names the other device only
    /// when the candidate is not this computer.
    /// </summary>
    public SyncConflictViewModel(
        ISettingsSyncService sync, SyncConflict conflict, string subject)
    {
        _sync = sync;
        _conflict = conflict;
        Body = Loc.F("Sync_Conflict_Body", subject);
        CandidateLabel = conflict.CandidateIsThisComputer
            ? Loc.T("Sync_Conflict_ThisComputer")
            : Loc.F("Sync_Conflict_OtherCopy", conflict.Candidate.DeviceLabel);
        CandidateTime = SettingsSyncViewModel.FormatTime(conflict.Candidate.CreatedAt);
        AccountLabel = Loc.F("Sync_Conflict_Account", conflict.Account.DeviceLabel);
        AccountTime = SettingsSyncViewModel.FormatTime(conflict.Account.CreatedAt);
        KeepLabel = conflict.CandidateIsThisComputer
            ? Loc.T("Sync_Conflict_KeepLocal")
            : Loc.T("Sync_Conflict_KeepCopy");
        // While one decision is being sent, the other stays disabled too.
        KeepCandidateCommand.PropertyChanged += (_, _) => UseAccountCommand.NotifyCanExecuteChanged();
        UseAccountCommand.PropertyChanged += (_, _) => KeepCandidateCommand.NotifyCanExecuteChanged();
    }

    public string Body { get; }
    public string CandidateLabel { get; }
    public string CandidateTime { get; }
    public string AccountLabel { get; }
    public string AccountTime { get; }
    public string KeepLabel { get; }

    /// <summary>
    /// Stays empty until a decision returns; HasResult is raised with it so the view can reveal the
    /// message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    private string _result = "";

    public bool HasResult => Result.Length > 0;

    /// <summary>
    /// Once set, both commands report that they cannot execute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(KeepCandidateCommand))]
    [NotifyCanExecuteChangedFor(nameof(UseAccountCommand))]
    private bool _decided;

    /// <summary>
    /// Both IsRunning checks are needed because a running command must also block the other one.
    /// </summary>
    private bool CanDecide() => !Decided && !KeepCandidateCommand.IsRunning && !UseAccountCommand.IsRunning;

    [RelayCommand(CanExecute = nameof(CanDecide))]
    private async Task KeepCandidateAsync()
    {
        // The token cancels after 20 seconds; RunAsync turns that cancellation into Unavailable
        // instead of an exception.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        Show(await RunAsync(ct => _sync.KeepCandidateAsync(_conflict, ct), cts.Token), "Sync_Result_Kept");
    }

    [RelayCommand(CanExecute = nameof(CanDecide))]
    private async Task UseAccountAsync()
    {
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Unlike keeping, this call passes only the conflict's key and owner account.
        Show(await RunAsync(
            ct => _sync.UseAccountVersionAsync(_conflict.Key, _conflict.OwnerAccount, ct),
            cts.Token), "Sync_Result_UseAccount");
    }

    [RelayCommand]
    private void Later() => CloseRequested?.Invoke();

    private static async Task<SyncActionOutcome> RunAsync(
        Func<System.Threading.CancellationToken, Task<SyncActionOutcome>> action,
        System.Threading.CancellationToken ct)
    {
        // Only cancellation is converted; any other exception from the service leaves this method.
        try { return await action(ct); }
        catch (OperationCanceledException)
        {
            return SyncActionOutcome.Unavailable;
        }
    }

    private void Show(SyncActionOutcome outcome, string doneKey)
    {
        // For example, Paused shows the paused message and leaves Decided false, so both buttons
        // become usable again for a retry.
        Result = ResultText(outcome, doneKey);
        // Only an outcome that settled the conflict disables further decisions.
        Decided = outcome is SyncActionOutcome.Done
            or SyncActionOutcome.ChangedElsewhere;
    }

    /// <summary>
    /// Done is the only outcome whose text depends on doneKey; an unrecognised key falls back to
    /// the restored message, and any unlisted outcome gets the unavailable message.
    /// </summary>
    internal static string ResultText(SyncActionOutcome outcome, string doneKey) => outcome switch
    {
        SyncActionOutcome.Done => doneKey switch
        {
            "Sync_Result_Kept" => Loc.T("Sync_Result_Kept"),
            "Sync_Result_UseAccount" => Loc.T("Sync_Result_UseAccount"),
            _ => Loc.T("Sync_Result_Restored"),
        },
        SyncActionOutcome.SignedOut => Loc.T("Sync_Global_SignedOut"),
        SyncActionOutcome.Paused => Loc.T("Sync_Global_Paused"),
        SyncActionOutcome.ChangedElsewhere => Loc.T("Sync_Result_ChangedElsewhere"),
        _ => Loc.T("Sync_Global_Unavailable"),
    };
}

public sealed record SyncDocumentChoice(SyncDocumentKey Key, string Label)
{
    /// <summary>
    /// Anything that renders this record as text shows just its label.
    /// </summary>
    public override string ToString() => Label;
}
