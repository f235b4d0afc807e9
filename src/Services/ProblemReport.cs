namespace WowLauncher.Services;

/// <summary>What a problem report sends. Nothing fills one yet.</summary>
public sealed class ProblemReportPayload
{
}

/// <summary>The answer to a sent problem report. Nothing reads one yet.</summary>
public sealed class ProblemReportResult
{
}
