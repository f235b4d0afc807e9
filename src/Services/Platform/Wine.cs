using System.IO;
using System.Linq;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Wine-specific messages shown to the user.
///
/// What to say when Wine is missing or cannot run 32-bit programs.
/// </summary>
public sealed record WineHints(string Missing, string No32Bit)
{
    /// <summary>
    /// This is the fallback whenever WineOptions.Hints is null.
    /// </summary>
    public static WineHints Linux { get; } = new(
        Missing:
        """
        Wine is not installed or not in PATH. WoW 1.12 is a Windows application and needs Wine.
        Fedora:        sudo dnf install wine
        Ubuntu/Debian: sudo apt install wine
        Arch:          sudo pacman -S wine
        openSUSE:      sudo zypper install wine
        """,
        No32Bit:
        """
        Wine has no 32-bit support. Please install wine with wow64.
        WoW 1.12 is a 32-bit Windows application, this Wine prefix cannot run 32-bit programs.
        Fedora:        sudo dnf install wine   (includes wow64/32-bit support)
        Ubuntu/Debian: sudo dpkg --add-architecture i386 && sudo apt install wine32:i386
        Arch:          enable the multilib repo, then sudo pacman -S wine
        openSUSE:      sudo zypper install wine (32-bit package)
        """);
}

/// <summary>
/// What the prefix is for. The two lanes differ in architecture, prefix and binaries,
/// so both have to be carried here rather than inferred from the path.
/// </summary>
public enum ClientRuntime
{
    /// <summary>32-bit Windows client.</summary>
    Legacy32,

    /// <summary>64-bit Windows client.</summary>
    Modern64,
}

/// <summary>
/// Without extra arguments this describes the 32-bit lane driven by plain "wine".
/// </summary>
public sealed record WineOptions(
    string PrefixPath,
    string WineBinary = "wine",
    TimeSpan? ProbeTimeout = null,
    // Explicit and last defaults keep every existing call site compiling unchanged.
    ClientRuntime Runtime = ClientRuntime.Legacy32,
    WineHints? Hints = null,
    string? DllOverrides = null)
{
    /// <summary>
    /// This is the same path that Default() uses as its prefix.
    /// </summary>
    public static string DefaultPrefixPath() =>
        Path.Combine(AppPaths.ForCurrentOs().ShareDir, "prefix");

    /// <summary>The 32-bit lane: the shared prefix and plain <c>wine</c>.</summary>
    public static WineOptions ForShareDir(string shareDir) => new(
        Path.Combine(shareDir, "prefix"));

    /// <summary>
    /// The 64-bit lane: a <b>separate</b> prefix so it cannot disturb the 32-bit lane,
    /// run with the given Wine binary.
    /// </summary>
    public static WineOptions ModernForShareDir(string shareDir, string wineBinary) => new(
        Path.Combine(shareDir, "prefix-modern"), WineBinary: wineBinary,
        Runtime: ClientRuntime.Modern64);

    /// <summary>The 32-bit lane in the default share directory for this OS.</summary>
    public static WineOptions Default() => ForShareDir(AppPaths.ForCurrentOs().ShareDir);

    /// <summary>
    /// Unset means 120 seconds. First-run prefix creation can be slow, so a short value may report
    /// a working Wine as failed.
    /// </summary>
    public TimeSpan EffectiveProbeTimeout => ProbeTimeout ?? TimeSpan.FromSeconds(120);

    public WineHints EffectiveHints => Hints ?? WineHints.Linux;
}

/// <summary>
/// Whether a downloaded Wine build is ready to use, and which binary to run or why not.
/// </summary>
internal sealed record WineReadiness(
    bool Ok,
    string? WineBinary = null,
    string? Error = null)
{
    /// <summary>
    /// When Ok is true WineBinary is set and Error is null; NotReady is the reverse.
    /// </summary>
    public static WineReadiness Ready(string wineBinary) => new(true, WineBinary: wineBinary);

    public static WineReadiness NotReady(string error) => new(false, Error: error);
}
