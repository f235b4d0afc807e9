namespace WowLauncher.Services.Platform;

/// <summary>What Add to menu did; Detail is the entry's path, or why it failed.</summary>
public sealed record DesktopIntegrationResult(DesktopIntegrationOutcome Outcome, string Detail);
