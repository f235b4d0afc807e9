/*
 * Five overall sync states. LocallyOff is member zero, so it is the default.
 */
namespace WowLauncher.Services.SettingsSync;

public enum SyncOverviewState { LocallyOff, SignedOut, Paused, Unavailable, Active }
