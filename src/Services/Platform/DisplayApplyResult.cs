/*
 * Reports whether a display change was handled, with its decision or error text.
 */
namespace WowLauncher.Services.Platform;

public sealed record DisplayApplyResult(bool Handled, DisplayDecision? Decision, string? Error)
{
    /// <summary>
    /// The reason goes into Error, and Decision stays null.
    /// </summary>
    public static DisplayApplyResult NotHandled(string why) => new(false, null, why);
}
