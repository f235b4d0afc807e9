/*
 * Reports self-update swapping as unsupported and refuses every swap attempt.
 */
namespace WowLauncher.Services.Platform;
public sealed class UnsupportedUpdateSwapStrategy : IUpdateSwapStrategy
{
    public bool IsSupported => false;
    /// <summary>
    /// Ignores its arguments and never returns, because it always throws
    /// PlatformNotSupportedException.
    /// </summary>
    public bool ApplySwap(string newExePath, string currentExePath, string appDir, System.Version? target = null)
        => throw new System.PlatformNotSupportedException("Der automatische Launcher-Selbst-Update wird auf diesem Betriebssystem noch nicht unterstützt.");
}
