namespace WowLauncher.Views;

/// <summary>What the close prompt answered: keep running in the tray or quit, and whether to remember it.</summary>
public sealed record ClosePromptResult(bool KeepRunning, bool Remember);
