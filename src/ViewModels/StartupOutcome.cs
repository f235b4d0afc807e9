/*
 * Five startup outcomes. Completed is member zero, so an unset value reads as Completed.
 */
namespace WowLauncher.ViewModels;

public enum StartupOutcome { Completed, Failed, TimedOut, Cancelled, LauncherUpdate }
