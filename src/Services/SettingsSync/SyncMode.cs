/*
 * Each value is given an explicit number, so reordering the members keeps their values. Off, equal
 * to zero, is the default.
 */
namespace WowLauncher.Services.SettingsSync;

public enum SyncMode { Off = 0, UploadOnly = 1, On = 2 }
