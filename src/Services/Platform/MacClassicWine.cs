namespace WowLauncher.Services.Platform;

/// <summary>
/// Pin and paths of the Wine the 1.12 client is started with. One copy per user in
/// IAppPaths.ShareDir, shared by every game folder. The URL and the sha256 move together.
/// </summary>
internal static class MacClassicWine
{
    /// <summary>The Wine prefix, under the share dir.</summary>
    public const string PrefixDirName = "prefix-classic";

    /// <summary>
    /// Must change together with DefaultSha256 and ArchiveName, or every download fails the
    /// checksum.
    /// </summary>
    public const string DefaultUrl =
        "https://github.com/Gcenx/macOS_Wine_builds/releases/download/11.0_1/wine-stable-11.0_1-osx64.tar.xz";

    public const string DefaultSha256 = "b50dc50ec7f41d58b115a6b685d4d1315ba3c797bd3aa0f49213f2703cb82388";

    /// <summary>
    /// Tells Wine to use its built-in d3d9 rather than a copy found in the game folder.
    /// </summary>
    public const string DllOverrides = "d3d9=b";

    public const string TurboModule = "wow_turbo.dll";

    /// <summary>
    /// This name is used for the cached file under the cache dir. A cached archive is reused only
    /// when it still matches the sha256.
    /// </summary>
    public const string ArchiveName = "wine-stable-11.0_1-osx64.tar.xz";
    public const string InstallDirName = "wine-classic";
    public const string BundleName = "Wine Stable.app";
    public const string LoaderExe = "VanillaFixes.exe";

    /// <summary>The install is unpacked here first and moved in whole.</summary>
    internal const string StagingSuffix = ".partial";

    /// <summary>
    /// This is a time span, not a count. It goes into WineOptions for the probe of the runtime.
    /// </summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The first message is for a runtime that will not start, and it names the install folder. The
    /// second is for a runtime that cannot run 32-bit programs, and it names the prefix.
    /// </summary>
    public static WineHints Hints(string shareDir) => new(
        "The Wine runtime of the launcher did not start. Close the launcher, delete the folder "
            + Path.Combine(shareDir, InstallDirName)
            + " and press PLAY to download it again. Details are in the launcher log.",
        "The Wine runtime of the launcher cannot run 32-bit programs, and the 1.12 client is one. Close the launcher, "
            + "delete the folder " + PrefixPath(shareDir) + " and press PLAY again. If this stays, please send the launcher log.");

    public static string PrefixPath(string shareDir) => Path.Combine(shareDir, PrefixDirName);

    /// <summary>
    /// This is the wine binary inside the .app bundle. Resolve and Options both build their path
    /// from it, so the two always agree.
    /// </summary>
    public static string WineIn(string installDir) =>
        Path.Combine(installDir, BundleName, "Contents", "Resources", "wine", "bin", "wine");

    /// <summary>
    /// The extracted wine if present and executable, else null. On Windows, where the mode bits
    /// cannot be read, presence is enough.
    /// </summary>
    public static string? Resolve(string shareDir)
    {
        var path = WineIn(Path.Combine(shareDir, InstallDirName));
        try
        {
            // A missing file gives null, which makes the provisioner download and install.
            if (!File.Exists(path)) return null;
            if (OperatingSystem.IsWindows()) return path;
            const UnixFileMode ExecBits = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
            // Any one execute bit is enough: user, group or other.
            return (File.GetUnixFileMode(path) & ExecBits) != 0 ? path : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static WineOptions Options(string shareDir) => new(
        Prefix: PrefixPath(shareDir),
        WinePath: WineIn(Path.Combine(shareDir, InstallDirName)),
        ProbeTimeout: ProbeTimeout,
        Runtime: ClientRuntime.Legacy32,
        Hints: Hints(shareDir),
        DllOverrides: DllOverrides);

    /// <summary>True only when both the loader and the client it chain-launches are present.</summary>
    public static bool IsChained(string clientDir) =>
        File.Exists(Path.Combine(clientDir, LoaderExe))
        && File.Exists(Path.Combine(clientDir, "WoW_tweaked.exe"));

    /// <summary>The message for a game that cannot start on a CPU with no AVX2, or null when nothing
    /// says no: only the chained start that loads wow_turbo.dll is refused.</summary>
    public static string? Avx2Refusal(string? clientDir, Func<bool> avx2)
    {
        ArgumentNullException.ThrowIfNull(avx2);
        // With a null or empty folder, or when AVX2 is present, the start is never refused.
        if (string.IsNullOrEmpty(clientDir) || avx2()) return null;
        try
        {
            // Both conditions must hold: a chained start and a loader config that lists the turbo
            // module. A plain client start still runs without AVX2.
            return IsChained(clientDir) && HardwareFacts.ListsModule(clientDir, TurboModule) ? Avx2Message : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public const string Avx2Message =
        "This Mac cannot start the 1.12 client of this package. Its processor has no AVX2, and the "
        + "performance module the client is started with (wow_turbo.dll) needs it. Nothing was downloaded "
        + "or changed.";
}
