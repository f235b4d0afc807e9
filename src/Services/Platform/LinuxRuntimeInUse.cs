using Serilog;

namespace WowLauncher.Services.Platform;

/// <summary>
/// What the Linux launcher is actually going to run the game with, named so the
/// launch log can say it once instead of leaving the user to guess whether Wine or
/// Proton is in use.
/// </summary>
public sealed record LinuxRuntimeInUse(
    LinuxRuntimeSource Source,
    // Directory name of the GE-Proton build that actually ran (for example
    // GE-Proton10-34), or null when it is not Proton that is in use.
    string? GeProtonName,
    // What the user's Wine setting asked for, result included.
    LinuxRuntimeDecision Wine,
    // GE-Proton is installed but this system's Python is too old for it.
    bool PythonTooOld);
