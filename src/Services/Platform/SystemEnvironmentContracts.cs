using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WowLauncher.Services.Platform;

namespace WowLauncher.Services.Platform;

public interface IFirstRunSetup
{
    Task RunAsync(CancellationToken cancellationToken = default);
}

public interface IWineHost
{
    Task<GameLaunchResult> RunAsync(string exePath, string? workingDirectory, IReadOnlyList<string>? args);

    /// Bottle path -> Windows path. Null off Wine, or when it won't translate.
    Task<string?> ToWindowsPathAsync(string unixPath);
}

public interface IInstallRootsProvider
{
    /// Where to look for a user-configured Wow.exe first.
    IEnumerable<string> ExeSearchPaths(string? configuredPath);
    /// Auto-search roots.
    IEnumerable<string> CommonInstallRoots();
    /// Every install folder the launcher recognizes, for the picker filter.
    IReadOnlyList<string> InstallFolderNames();
}

public interface ILaunchExitPolicy
{
    /// <summary>
    /// Confirms that the client at this exe path is really running before the launcher acts on
    /// exit.
    /// </summary>
    Task<bool> ConfirmClientRunningAsync(string expectedExePath);
}

public interface IUpdateSwapStrategy
{
    bool IsSupported { get; }
    /// <summary>
    /// target is passed on to the swap so the coming version can be tracked. A false result means
    /// the swap did not happen, and the current build stays in place.
    /// </summary>
    bool ApplySwap(string newExePath, string currentExePath, string appDir, System.Version? target = null);
}

public interface IDesktopIntegrationService
{
    bool IsSupported { get; }
    bool IsInstalled();
    Task<DesktopIntegrationResult> InstallAsync(CancellationToken cancellationToken = default);
}

public interface IDisplayResolution
{
    string Current();
}

public enum LinuxRuntimeKind
{
    /// Wine-GE when installed, else the distro's wine. The default.
    Auto,

    /// Force the distro's wine/wine64 on PATH.
    SystemWine,

    /// Force the Wine-GE install; falls back to Auto when it isn't there.
    WineGe,

    /// An exact wine binary the user named in config; falls back to Auto when it isn't there.
    Custom,
}

public enum LinuxRuntimeReason
{
    AsRequested,
    AutoPickedWineGe,
    AutoPickedSystemWine,
    WineGeMissing,
    CustomMissing,
    NothingFound,
}

public enum PeArch
{
    Unknown,
    X86,
    X64,
    Arm64,
}

public enum DesktopIntegrationOutcome
{
    Installed,
    AlreadyInstalled,
    Unsupported,
    Failed,
}
