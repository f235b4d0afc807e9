/*
 * Keeps the signed-in session as JSON in session.json under the state folder. Load reads it, Save
 * writes a temporary file and swaps it in, and Clear deletes it.
 */
using System.Text.Json;
using Serilog;
using WowLauncher.Services.Platform;

namespace WowLauncher.Services;

/// <summary>The signed-in session in session.json inside the per-user state folder.</summary>
public sealed class TokenStore : ITokenStore
{
    private readonly string _path;

    public TokenStore(IAppPaths paths)
    {
        _path = Path.Combine(paths.StateDir, "session.json");
    }

    /// <summary>A missing or unreadable file means no session.</summary>
    public LauncherSession? Load()
    {
        try
        {
            // A file holding JSON null also yields no session.
            return File.Exists(_path) ? JsonSerializer.Deserialize<LauncherSession>(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "Could not read {Path}; signing in again", _path);
            return null;
        }
    }

    public void Save(LauncherSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing beside the file and then replacing it leaves the old session whole if the write
        // fails midway.
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(session));
        AtomicFile.Replace(_path + ".tmp", _path);
    }

    public void Clear() => File.Delete(_path);
}
