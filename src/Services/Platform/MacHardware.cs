/*
 * Works out once per process whether it runs on macOS, and on which kind of Mac, and maps that to
 * the launcher's update channel. Detection combines the OS check, the process architecture and,
 * only for an x64 process on macOS, the Rosetta flag read from sysctl. Any failure reading that
 * flag counts as not translated.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Which kind of Mac, if any, this process runs on.
/// </summary>
public enum MacKind { NotMac, Intel, AppleSilicon }

public static class MacHardware
{
    /// <summary>
    /// Lazy runs Detect at most once, so sysctl is spawned no more than once per process.
    /// </summary>
    private static readonly Lazy<MacKind> CurrentKind = new(Detect);

    public static MacKind Current => CurrentKind.Value;
    public static bool IsIntelMac => Current == MacKind.Intel;
    public static bool IsAppleSilicon => Current == MacKind.AppleSilicon;

    /// <summary>Which release feed this process updates from.</summary>
    public static LauncherUpdateChannel UpdateChannel => ChannelFor(Current);

    internal static LauncherUpdateChannel ChannelFor(MacKind kind) => kind switch
    {
        MacKind.AppleSilicon => LauncherUpdateChannel.MacOs,
        MacKind.Intel => LauncherUpdateChannel.MacOsIntel,
        _ => LauncherUpdateChannel.None,
    };

    /// <summary>Testable: an x64 process under Rosetta is an Apple Silicon Mac.</summary>
    internal static MacKind Classify(bool isMacOs, Architecture processArchitecture, Func<bool> translatedByRosetta) => (isMacOs, processArchitecture) switch
    {
        (false, _) => MacKind.NotMac,
        (_, Architecture.Arm64) => MacKind.AppleSilicon,
        (_, Architecture.X64) when translatedByRosetta() => MacKind.AppleSilicon,
        _ => MacKind.Intel,
    };

    /// <summary>
    /// ReadProcTranslated is passed as a delegate, and Classify only calls it for an x64 process on
    /// macOS. For example, macOS on Arm64 matches AppleSilicon without starting sysctl.
    /// </summary>
    private static MacKind Detect()
        => Classify(OperatingSystem.IsMacOS(), RuntimeInformation.ProcessArchitecture, ReadProcTranslated);

    /// <summary>sysctl.proc_translated: 1 when an x86 process runs under Rosetta on Apple Silicon.
    /// Read through /usr/sbin/sysctl.</summary>
    private static bool ReadProcTranslated()
    {
        try
        {
            var start = new ProcessStartInfo("/usr/sbin/sysctl")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.ArgumentList.Add("-n");
            start.ArgumentList.Add("sysctl.proc_translated");
            using var p = Process.Start(start);
            if (p == null) return false;
            // If sysctl does not exit within three seconds, it is killed and the result counts as
            // not translated, so an x64 process is classed as Intel.
            if (!p.WaitForExit(3000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            // Only an exit code of 0 with trimmed output of exactly "1" means Rosetta. Any other
            // exit code or output gives false.
            return p.ExitCode == 0 && p.StandardOutput.ReadToEnd().Trim() == "1";
        }
        catch (Exception)
        {
            return false;
        }
    }
}
