namespace WowLauncher.Services.Platform;

// The display change a launch should make (Refresh and/or Resolution), or the fact that
// it should keep yours as it is. `Reason` names why, in a sentence a player can read.
public sealed record DisplayDecision(string? Resolution, string? Refresh, string Reason)
{
    public static DisplayDecision Keep(string reason) => new(null, null, reason);

    /// <summary>
    /// False only when both are null, which is exactly what `Keep` builds.
    /// </summary>
    public bool WritesAnything => Resolution != null || Refresh != null;
}
