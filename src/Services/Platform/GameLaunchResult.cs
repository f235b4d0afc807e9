namespace WowLauncher.Services.Platform;

/// <summary>How starting the game went (IWineHost, IClientService). The Options page starts nothing, so it holds nothing yet.</summary>
public sealed class GameLaunchResult
{
}
