using WowLauncher.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Runtime used for a modern install: GE-Proton for the game when one is installed,
/// otherwise today's wine-ge/system Wine choice.
/// </summary>
/// <remarks>
/// Only the two run/translate calls are delegated, and the runtime is chosen again on
/// each call. Before GE-Proton is used, this checks whether the Python it needs is
/// available on this system; if not, it falls back to the ordinary Wine path.
/// </remarks>
internal sealed class ModernLinuxWineHost : IWineHost
{
    private readonly ILogger _logger;
    private readonly Func<string?> _geProton;
    private readonly Func<string?> _steamCompatClientInstallPath;
    private readonly Func<IWineHost> _fallback;
    private readonly Func<bool> _pythonOk;

    public ModernLinuxWineHost(
        ILogger logger, Func<string?> geProton, Func<string?> steamCompatClientInstallPath,
        Func<IWineHost> fallback, Func<bool>? pythonOk = null)
    {
        _logger = logger;
        // A null pythonOk means the real machine check is used.
        _pythonOk = pythonOk ?? ProtonPython.IsEnoughOnThisMachine;
        _geProton = geProton;
        _steamCompatClientInstallPath = steamCompatClientInstallPath;
        _fallback = fallback;
    }

    public Task<GameLaunchResult> RunAsync(string exePath, string? workingDirectory, IReadOnlyList<string> args)
        => Resolve().RunAsync(exePath, workingDirectory, args);

    /// <summary>
    /// Each call resolves on its own, so this and RunAsync can reach different hosts if the
    /// GE-Proton lookup or Python check changes between them.
    /// </summary>
    public Task<string> ToWindowsPathAsync(string unixPath) => Resolve().ToWindowsPathAsync(unixPath);

    /// <summary>
    /// Picks GE-Proton when one is found and the system's Python is new enough for it,
    /// otherwise the fallback Wine host.
    /// </summary>
    private IWineHost Resolve()
    {
        var geProton = _geProton();
        // The && short-circuits, so the Python check only runs when a GE-Proton path was actually
        // found.
        if (!string.IsNullOrEmpty(geProton) && !_pythonOk())
        {
            _logger.Warning("GE-Proton at {Path} needs Python {Min} or newer; this system has less - using Wine instead",
                geProton, ProtonPython.Minimum);
            // Clearing the path sends this call through the same fallback branch as "no GE-Proton
            // found".
            geProton = null;
        }

        if (!string.IsNullOrEmpty(geProton))
        {
            _logger.Information("Modern Linux runtime: GE-Proton ({Path})", geProton);
            // A new launcher is built on every call, with the Steam compat path read fresh each
            // time.
            return new ProtonGameLauncher(_logger, geProton, _steamCompatClientInstallPath(), null, null);
        }

        _logger.Debug("Modern Linux runtime: no GE-Proton found, falling back to today's wine-ge/system Wine choice");
        return _fallback();
    }
}
