/*
 * Writes a desktop menu entry that starts this launcher, plus the launcher's icon, on Linux.
 * InstallAsync builds the entry text first. It returns AlreadyInstalled when the file on disk
 * holds exactly that text and the icon exists. Otherwise it copies the icon asset and then writes
 * the entry. IO and permission errors come back as a Failed result carrying the error message.
 */
using Avalonia.Platform;
using Serilog;
using WowLauncher.Localization;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Linux: a .desktop file in the user's applications folder (XDG_DATA_HOME/applications, the
/// folder above the launcher's share folder) that starts this executable, with the launcher's
/// icon copied into the share folder.
/// </summary>
public sealed class LinuxDesktopIntegration : IDesktopIntegrationService
{
    private const string FileName = "wowlauncher.desktop";
    private readonly IAppPaths _paths;
    private readonly string _executable;

    public LinuxDesktopIntegration(IAppPaths paths, string? executable = null)
    {
        _paths = paths;
        // With no executable given, the running process's path is used, and an empty string when
        // that is unknown too.
        _executable = executable ?? Environment.ProcessPath ?? "";
    }

    public bool IsSupported => OperatingSystem.IsLinux();

    /// <summary>
    /// Goes one folder above the share folder, so a share folder of
    /// /home/u/.local/share/wowlauncher gives
    /// /home/u/.local/share/applications/wowlauncher.desktop.
    /// </summary>
    private string EntryPath => Path.Combine(Path.GetDirectoryName(_paths.ShareDir)!, "applications", FileName);
    private string IconPath => Path.Combine(_paths.ShareDir, "wowlauncher.png");

    public bool IsInstalled() => File.Exists(EntryPath);

    public async Task<DesktopIntegrationResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSupported) return new(DesktopIntegrationOutcome.Unsupported, "");
        // The path in Exec is quoted with its inner quotes escaped. The last empty piece ends the
        // text with a newline. The same string is compared against an existing file below.
        var entry = string.Join("\n",
            "[Desktop Entry]",
            "Type=Application",
            "Name=" + Loc.T("App_WindowTitle"),
            "Exec=\"" + _executable.Replace("\"", "\\\"") + "\"",
            "Icon=" + IconPath,
            "Terminal=false",
            "Categories=Game;",
            "");
        try
        {
            // Any difference rewrites both files, such as a changed localized name or executable
            // path, or a deleted icon.
            if (IsInstalled() && await File.ReadAllTextAsync(EntryPath, cancellationToken) == entry && File.Exists(IconPath))
                return new(DesktopIntegrationOutcome.AlreadyInstalled, EntryPath);
            Directory.CreateDirectory(_paths.ShareDir);
            // The icon is copied before the entry, so a failed copy leaves no new entry pointing
            // at it.
            await using (var icon = AssetLoader.Open(new Uri("avares://WowLauncher/Assets/zaldano-logo.png")))
            await using (var file = File.Create(IconPath))
                await icon.CopyToAsync(file, cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
            await File.WriteAllTextAsync(EntryPath, entry, cancellationToken);
            return new(DesktopIntegrationOutcome.Installed, EntryPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The caller gets only the message, while the log keeps the whole exception.
            Log.Warning(ex, "Could not write the desktop entry {Path}", EntryPath);
            return new(DesktopIntegrationOutcome.Failed, ex.Message);
        }
    }
}
