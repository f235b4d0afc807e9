namespace WowLauncher.Services;

/// <summary>
/// A release's verdict: whether it is admitted, the reason, and whether
/// the refusal was that the floor could not be saved.
/// </summary>
public readonly record struct ReleaseVerdict(bool Ok, string Reason, bool FloorNotSaved = false)
{
    /// <summary>
    /// The verdict for an admitted release.
    /// </summary>
    public static ReleaseVerdict Admitted { get; } = new(true, "release admitted");

    /// <summary>
    /// A plain refusal leaves FloorNotSaved false.
    /// </summary>
    public static ReleaseVerdict Refuse(string reason) => new(false, reason);

    /// <summary>
    /// This marks the refusal as a failed floor save, so callers can tell it apart from other
    /// refusals.
    /// </summary>
    public static ReleaseVerdict RefuseFloorNotSaved(string reason) => new(false, reason, FloorNotSaved: true);
}
