using System;
using System.IO;

namespace WowLauncher.Services.Platform;

/// <summary>The launcher's per-user folders and the files in them.</summary>
public interface IAppPaths
{
    /// <summary>launcher_config.json inside <see cref="ConfigDir"/>.</summary>
    string ConfigFilePath { get; }
    string ConfigDir { get; }
    string StateDir { get; }
    string CacheDir { get; }
    string LogDir { get; }
    string ShareDir { get; }
    string NewsCacheFilePath { get; }
    string ClientInstallDir(int gameBuild);
    string ClientDownloadZip(int gameBuild);
    void EnsureDirectories();
}

/// <summary>
/// The per-user folders: XDG folders on Linux, Application Support / Caches / Logs on macOS,
/// AppData on Windows, each with a "WowLauncher" folder inside.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    private const string AppFolder = "WowLauncher";

    public AppPaths(string configDir, string stateDir, string cacheDir, string logDir, string shareDir)
    {
        ConfigDir = configDir;
        StateDir = stateDir;
        CacheDir = cacheDir;
        LogDir = logDir;
        ShareDir = shareDir;
    }

    /// <summary>All folders under one root; for portable runs and tests.</summary>
    public static AppPaths UnderRoot(string root) => new(
        Path.Combine(root, "config"), Path.Combine(root, "state"), Path.Combine(root, "cache"),
        Path.Combine(root, "logs"), Path.Combine(root, "share"));

    public static AppPaths ForCurrentOs()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolder);
            return new(Path.Combine(roaming, AppFolder), local, Path.Combine(local, "cache"),
                Path.Combine(local, "logs"), local);
        }
        if (OperatingSystem.IsMacOS())
        {
            var support = Path.Combine(home, "Library", "Application Support", AppFolder);
            return new(support, support, Path.Combine(home, "Library", "Caches", AppFolder),
                Path.Combine(home, "Library", "Logs", AppFolder), support);
        }
        return new(
            Path.Combine(Xdg("XDG_CONFIG_HOME", home, ".config"), AppFolder),
            Path.Combine(Xdg("XDG_STATE_HOME", home, ".local/state"), AppFolder),
            Path.Combine(Xdg("XDG_CACHE_HOME", home, ".cache"), AppFolder),
            Path.Combine(Xdg("XDG_STATE_HOME", home, ".local/state"), AppFolder, "logs"),
            Path.Combine(Xdg("XDG_DATA_HOME", home, ".local/share"), AppFolder));
    }

    /// <summary>An unset or relative XDG variable falls back to the default under home.</summary>
    private static string Xdg(string variable, string home, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        return !string.IsNullOrEmpty(value) && Path.IsPathRooted(value) ? value : Path.Combine(home, fallback);
    }

    public string ConfigDir { get; }
    public string StateDir { get; }
    public string CacheDir { get; }
    public string LogDir { get; }
    public string ShareDir { get; }

    public string ConfigFilePath => Path.Combine(ConfigDir, "launcher_config.json");
    public string NewsCacheFilePath => Path.Combine(CacheDir, "news.json");

    public string ClientInstallDir(int gameBuild) => Path.Combine(ShareDir, "clients", gameBuild.ToString());
    public string ClientDownloadZip(int gameBuild) => Path.Combine(CacheDir, $"client-{gameBuild}.zip");

    public void EnsureDirectories()
    {
        foreach (var dir in new[] { ConfigDir, StateDir, CacheDir, LogDir, ShareDir })
            Directory.CreateDirectory(dir);
    }
}
