using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WowLauncher.Services.Platform;

/// <summary>
/// The screenshot-QA test seam: an <see cref="IAppPaths"/> whose <see cref="ConfigFilePath"/>
/// points at a scratch copy of the user's config, while every other directory (client cache,
/// share tree, logs) resolves to the real <see cref="IAppPaths"/> — so the running live app's
/// real config is never read or written.
/// </summary>
public sealed class ScreenshotConfigPaths : IAppPaths
{
    private readonly IAppPaths _real;

    /// <summary>The scratch directory the injected config sits in.</summary>
    public string ScratchDir { get; }

    private ScreenshotConfigPaths(IAppPaths real, string scratchDir)
    {
        // ScratchDir is fixed at creation, and ConfigFilePath is rebuilt from it on every read.
        _real = real;
        ScratchDir = scratchDir;
    }

    /// <summary>True when the launch arguments ask for a QA screenshot run.</summary>
    public static bool Applies(IEnumerable<string> args) =>
        args.Contains("--screenshot", StringComparer.Ordinal);

    /// <summary>
    /// Wraps <paramref name="real"/> for a screenshot run, seeding the scratch config by
    /// copying the user's real one so the capture shows a populated launcher.
    /// <paramref name="scratchRoot"/> defaults to the system temp dir;
    /// <paramref name="deleteOnExit"/> removes the scratch directory when the process exits.
    /// </summary>
    public static IAppPaths Create(
        IAppPaths real,
        string? scratchRoot = null,
        bool deleteOnExit = true)
    {
        // The first 12 hex digits of a hyphen-free GUID give each run its own scratch folder, so
        // parallel screenshot runs never share a config.
        string dir = Path.Combine(
            scratchRoot ?? Path.GetTempPath(),
            "zaldano-qa-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        try
        {
            // A missing or unreadable config leaves the path resolving to an empty config.
            if (File.Exists(real.ConfigFilePath))
            {
                // This file name must match the one ConfigFilePath builds, or the copied config is
                // never read.
                File.Copy(real.ConfigFilePath, Path.Combine(dir, "launcher_config.json"), overwrite: true);
            }
        }
        catch (Exception)
        {
            // Unreadable/locked source: the scratch config simply starts empty.
        }

        if (deleteOnExit)
        {
            // The handler runs only on a normal exit. A killed process leaves the folder behind in
            // the scratch root.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch (Exception)
                {
                    // Best-effort cleanup.
                }
            };
        }

        return new ScreenshotConfigPaths(real, dir);
    }

    // --- The test seam: redirected ---

    public string ConfigFilePath => Path.Combine(ScratchDir, "launcher_config.json");

    // --- Everything else: unchanged from the real implementation ---

    public string ConfigDir => _real.ConfigDir;
    public string StateDir => _real.StateDir;
    public string CacheDir => _real.CacheDir;
    public string LogDir => _real.LogDir;
    public string ShareDir => _real.ShareDir;
    public string NewsCacheFilePath => _real.NewsCacheFilePath;

    /// <summary>
    /// Client installs and downloads stay on the real paths, so a screenshot run sees the user's
    /// installed clients.
    /// </summary>
    public string ClientInstallDir(int gameBuild) => _real.ClientInstallDir(gameBuild);
    public string ClientDownloadZip(int gameBuild) => _real.ClientDownloadZip(gameBuild);

    /// <summary>
    /// Delegates to the real implementation: the scratch config directory is created by
    /// Create(), and nothing else is created inside ScratchDir.
    /// </summary>
    public void EnsureDirectories() => _real.EnsureDirectories();
}
