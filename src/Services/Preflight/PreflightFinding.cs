/*
 * Carries one preflight result: severity, code, message key and arguments; the short constructor
 * passes none.
 */
namespace WowLauncher.Services.Preflight;

public sealed record PreflightFinding(
    PreflightSeverity Severity,
    string Code,
    string MessageKey,
    IReadOnlyList<object> Args)
{
    public PreflightFinding(PreflightSeverity severity, string code, string messageKey)
        : this(severity, code, messageKey, Array.Empty<object>()) { }
}
