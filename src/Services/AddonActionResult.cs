namespace WowLauncher.Services;

/// <summary>
/// Outcome of an addon action: success, or failure with an error message.
/// </summary>
public sealed record AddonActionResult(bool Ok, string? Error = null)
{
    /// <summary>A successful result with no error message.</summary>
    public static AddonActionResult Success => new(true, null);

    /// <summary>A failed result carrying <paramref name="error"/> as the detail.</summary>
    public static AddonActionResult Failed(string error) => new(false, error);
}
