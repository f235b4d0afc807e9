namespace WowLauncher.Services.Platform;

/// <summary>How starting the game went: started, or the reason it did not.</summary>
public sealed record GameLaunchResult(bool Ok, string? Error = null)
{
    public static GameLaunchResult Started => new(true);

    public static GameLaunchResult Failed(string error) => new(false, error);
}
