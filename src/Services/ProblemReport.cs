namespace WowLauncher.Services;

/// <summary>What a problem report sends: the user's message, a contact address, and the scrubbed body.</summary>
public sealed class ProblemReportPayload
{
    public string Message { get; init; } = "";
    public string Email { get; init; } = "";
    public string Body { get; init; } = "";
}

/// <summary>The answer to a sent problem report: the ticket id, or why it was not filed.</summary>
public sealed record ProblemReportResult(string TicketId, string Error)
{
    public bool Sent => TicketId.Length > 0;
}
