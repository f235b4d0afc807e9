namespace WowLauncher.Services.Platform;

/// <summary>Pure paths for first-run portable AppImage install checks (no filesystem access).</summary>
public sealed record FirstRunLayout(
    string AppImagePath,
    string ApplicationsDir,
    string DesktopDir,
    string DataHome,
    string AppDir,
    string ProcessPath);
