using WowLauncher.Models;

namespace WowLauncher.Services.Platform;

/// <summary>What runs the game on Linux.</summary>
public enum LinuxRuntimeSource
{
    /// <summary>No runtime was found.</summary>
    None,
    Wine,
}

/// <summary>
/// What LauncherConfig.LinuxRuntime asked for (<c>auto</c>, <c>systemwine</c>, <c>winege</c>,
/// <c>custom</c>; anything else counts as auto), why the runtime came out as it did, and the wine
/// binary it names (null when none was found). The Options page shows it and Play runs it.
/// </summary>
public sealed record LinuxRuntimeDecision(LinuxRuntimeKind Requested, LinuxRuntimeReason Reason, string? WineBinary)
{
    public static LinuxRuntimeKind Kind(string setting) =>
        Enum.TryParse<LinuxRuntimeKind>(setting, ignoreCase: true, out var kind) && Enum.IsDefined(kind) ? kind : LinuxRuntimeKind.Auto;

    public static string Setting(LinuxRuntimeKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>The decision for this config; Wine-GE is looked for in the launcher's share folder.</summary>
    public static LinuxRuntimeDecision For(LauncherConfig config, IAppPaths paths)
    {
        var requested = Kind(config.LinuxRuntime);
        var customPath = config.LinuxRuntimeCustomPath;
        var system = OnPath("wine");
        var wineGe = Path.Combine(paths.ShareDir, "wine-ge", "bin", "wine");
        var ge = File.Exists(wineGe) ? wineGe : null;
        // Wine-GE and a custom binary fall back to auto when they are missing.
        return requested switch
        {
            LinuxRuntimeKind.SystemWine => new(requested, system is null ? LinuxRuntimeReason.NothingFound : LinuxRuntimeReason.AsRequested, system),
            LinuxRuntimeKind.WineGe when ge is not null => new(requested, LinuxRuntimeReason.AsRequested, ge),
            LinuxRuntimeKind.Custom when File.Exists(customPath) => new(requested, LinuxRuntimeReason.AsRequested, customPath),
            _ when ge is null && system is null => new(requested, LinuxRuntimeReason.NothingFound, null),
            LinuxRuntimeKind.WineGe => new(requested, LinuxRuntimeReason.WineGeMissing, system),
            LinuxRuntimeKind.Custom => new(requested, LinuxRuntimeReason.CustomMissing, ge ?? system),
            _ => new(requested, ge is not null ? LinuxRuntimeReason.AutoPickedWineGe : LinuxRuntimeReason.AutoPickedSystemWine, ge ?? system),
        };
    }

    /// <summary>The first file of that name in a PATH folder.</summary>
    private static string? OnPath(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, program)).FirstOrDefault(File.Exists);

    public LinuxRuntimeInUse InUse() =>
        new(WineBinary is null ? LinuxRuntimeSource.None : LinuxRuntimeSource.Wine, null, this, false);
}
