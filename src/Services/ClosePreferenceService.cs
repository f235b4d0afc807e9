/*
 * Reads and saves the window-close choice through the shared config service.
 */
using WowLauncher.Models;

namespace WowLauncher.Services;

/// <summary>LauncherConfig.CloseAction: what closing the main window does.</summary>
public sealed class ClosePreferenceService : IClosePreferenceService
{
    private readonly IConfigService _config;

    public ClosePreferenceService(IConfigService config)
    {
        _config = config;
    }

    public CloseAction Load() => _config.Load().CloseAction;

    public void Save(CloseAction action)
    {
        // Changes the loaded config in place, so the save keeps every other setting.
        var cfg = _config.Load();
        cfg.CloseAction = action;
        _config.Save(cfg);
    }
}
