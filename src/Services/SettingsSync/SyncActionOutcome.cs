/*
 * Five possible results of a sync action. Done is the first member, so it is the default value.
 */
namespace WowLauncher.Services.SettingsSync;

public enum SyncActionOutcome { Done, SignedOut, Paused, ChangedElsewhere, Unavailable }
