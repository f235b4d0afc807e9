/*
 * Carries an available launcher update's version and download page as an immutable value.
 */
namespace WowLauncher.Services;

public sealed record LauncherUpdateNotice(string Version, string DownloadPage);
