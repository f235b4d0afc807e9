/*
 * Two descriptor formats for settings sync: Container and RawCuf.
 */
namespace WowLauncher.Services.SettingsSync;

public enum DescriptorFormat { Container, RawCuf }
