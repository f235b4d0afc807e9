/*
 * Shared enums for the close-button choice, server core family, launcher lifecycle states, friend
 * presence, and realm and server reachability.
 */
namespace WowLauncher.Models;

public enum CloseAction
{
    Ask,
    Background,
    Quit,
}

public enum CoreKind
{
    Vmangos,
    CmangosTbc,
    CmangosWotlk,
}

public enum LauncherState
{
    Initializing,
    UpdatingLauncher,
    NoClient,
    EraTransition,
    Ready,
    UpdateAvailable,
    Downloading,
    Paused,
    Verifying,
    DownloadError,
    Launching,
    LaunchFailed,
}

public enum PresenceStatus
{
    Offline,
    Online,
    Away,
    Busy,
    InGame,
}

public enum RealmState
{
    /// <summary>
    /// Checking is the zero value, so default(RealmState) reads as not yet checked.
    /// </summary>
    Checking,
    Online,
    Offline,
}

public enum ServerStatus
{
    Unknown,
    Online,
    Offline,
    Error,
}
