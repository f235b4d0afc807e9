using System.Collections;
using System.Diagnostics;
using WowLauncher.Services.Preflight;

namespace WowLauncher.Services.Platform;

/// <summary>Evaluates whether the launcher could update itself where it is installed.</summary>
public interface IInstallEnvironmentGate
{
    IReadOnlyList<PreflightFinding> EvaluateSelfUpdateSwap(string launcherBaseDir, string targetDir);
}

/// <summary>What the install preflight judges: the system, the folders and what was probed there.</summary>
public sealed record InstallEnvironmentFacts(
    string Os,
    string LauncherBaseDir,
    string TargetDir,
    bool SandboxActive,
    IReadOnlyDictionary<string, string> Env,
    bool MacOsQuarantined,
    bool TargetWritable,
    long TargetStagingFreeBytes,
    bool ConfiguredWinePresent);

/// <summary>The live probes behind <see cref="InstallEnvironmentFacts"/>.</summary>
public static class InstallEnvironmentProbes
{
    public static string CurrentOs() =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "other";

    public static IReadOnlyDictionary<string, string> CollectEnvironmentVars() =>
        Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => e.Value as string ?? "");

    /// <summary>The .app bundle the folder lies in; null when there is none.</summary>
    public static string? ResolveMacBundleRoot(string dir)
    {
        for (var at = new DirectoryInfo(dir); at is not null; at = at.Parent)
            if (at.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return at.FullName;
        return null;
    }

    /// <summary>Whether macOS keeps the bundle in quarantine (the com.apple.quarantine attribute).</summary>
    public static bool HasQuarantineAttribute(string? bundleRoot)
    {
        if (!OperatingSystem.IsMacOS() || bundleRoot is null) return false;
        using var xattr = Process.Start(new ProcessStartInfo("xattr") { ArgumentList = { "-p", "com.apple.quarantine", bundleRoot }, RedirectStandardOutput = true, RedirectStandardError = true });
        xattr?.WaitForExit();
        return xattr?.ExitCode == 0;
    }

    /// <summary>Whether the launcher runs inside a Flatpak, Snap or macOS app sandbox.</summary>
    public static bool ProbeSandbox() =>
        File.Exists("/.flatpak-info") || Environment.GetEnvironmentVariable("SNAP") is not null
        || Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID") is not null;

    /// <summary>Free bytes on the drive that holds the folder; 0 when it cannot be read.</summary>
    public static long ProbeFreeBytes(string dir)
    {
        try { return new DriveInfo(Path.GetFullPath(dir)).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    /// <summary>Whether a file can be created (and removed again) in the folder.</summary>
    public static bool ProbeWritable(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, $".wl-write-check-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, [0]);
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
