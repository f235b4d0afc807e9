using WowLauncher.Models;

namespace WowLauncher.Startup;

/// <summary>
/// Chooses the home screen from <c>LauncherConfig.LauncherShell</c>. "v1" is the one value that
/// falls back to the classic start screen; every other value, including unset, unknown or the old
/// "v2", selects the login shell.
/// </summary>
public static class LoginShellFlag
{
    public const string Login       = "login";            // THE login shell — the default
    public const string LegacyV2    = "v2";               // old opt-in value, treated like any other
    /// <summary>
    /// Compared after trimming and ignoring case, so " V1 " also picks the classic screen; a null
    /// LauncherShell never matches and keeps the login shell.
    /// </summary>
    public const string ClassicStart = "v1";              // the one explicit classic opt-out

    /// <summary>True when the login shell is the chosen home.</summary>
    public static bool IsEnabled(LauncherConfig cfg)
        => !string.Equals(cfg.LauncherShell?.Trim(), ClassicStart, StringComparison.OrdinalIgnoreCase);
}
