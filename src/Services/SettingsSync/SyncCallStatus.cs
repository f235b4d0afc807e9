/*
 * Seven statuses for a sync call. Ok is member zero, so an unset value reads as Ok.
 */
namespace WowLauncher.Services.SettingsSync;

public enum SyncCallStatus { Ok, SignedOut, Disabled, Conflict, NotFound, Limited, Unavailable }
