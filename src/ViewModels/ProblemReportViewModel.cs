using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WowLauncher.Localization;
using WowLauncher.Services;

namespace WowLauncher.ViewModels;

/// <summary>
/// The problem report window: the user's message and contact, a preview of exactly what is sent
/// (scrubbed), and the ticket id once the backend filed it.
/// </summary>
public sealed partial class ProblemReportViewModel : ViewModelBase
{
    private readonly IProblemReportSender _sender;
    private readonly Func<string, string> _scrub;
    private readonly string _attachment;

    [NotifyPropertyChangedFor(nameof(BodyPreview))]
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _email = "";
    [NotifyPropertyChangedFor(nameof(HasError))]
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isSent;
    [ObservableProperty] private string _ticketId = "";

    /// <param name="attachment">What goes along with the message: version, start report, log tail.</param>
    public ProblemReportViewModel(IProblemReportSender sender, Func<string, string> scrub, string attachment)
    {
        _sender = sender;
        _scrub = scrub;
        _attachment = attachment;
    }

    public bool HasError => ErrorMessage.Length > 0;

    public string BodyPreview => _scrub(Message.Trim() + "\n\n" + _attachment);

    /// <summary>An empty message is refused before anything is sent.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        if (string.IsNullOrWhiteSpace(Message))
        {
            ErrorMessage = Loc.T("Report_Error_Empty");
            return;
        }
        ErrorMessage = "";
        var result = await _sender.SendAsync(new ProblemReportPayload
        {
            Message = _scrub(Message.Trim()),
            Email = Email.Trim(),
            Body = BodyPreview,
        });
        if (result.Sent)
        {
            TicketId = result.TicketId;
            IsSent = true;
        }
        else
        {
            ErrorMessage = Loc.F("Report_Error_Failed", result.Error);
        }
    }
}
