using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using WowLauncher.Models;
using WowLauncher.Services.Platform;

namespace WowLauncher.Services;

/// <summary>
/// launcher_config.json in the per-user config folder. Properties LauncherConfig does not declare
/// are kept through its ExtensionData, so a save writes them back. The file is read once: every
/// caller gets the same LauncherConfig, so a save by one never writes back another's old values.
/// </summary>
public sealed class ConfigService : IConfigService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private LauncherConfig? _config;

    public ConfigService(IAppPaths paths)
    {
        _path = paths.ConfigFilePath;
    }

    public bool LastSaveSucceeded { get; private set; } = true;

    public LauncherConfig Load() => _config ??= Read();

    /// <summary>A missing or unreadable file gives the defaults; the file itself is left as it is.</summary>
    private LauncherConfig Read()
    {
        try
        {
            if (!File.Exists(_path)) return new LauncherConfig();
            using var stream = File.OpenRead(_path);
            return JsonSerializer.Deserialize<LauncherConfig>(stream, Options) ?? new LauncherConfig();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "Could not read {Path}; using the default settings", _path);
            return new LauncherConfig();
        }
    }

    /// <summary>Written to a temporary file beside the config first, then moved over it.</summary>
    public void Save(LauncherConfig config)
    {
        _config = config;
        var temp = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(config, Options));
            AtomicFile.Replace(temp, _path);
            LastSaveSucceeded = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "Could not save {Path}", _path);
            LastSaveSucceeded = false;
        }
    }
}
