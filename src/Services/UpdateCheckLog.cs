/*
 * Records when an update check last reached the server and which version it last offered, in
 * update-check.json. Every property reads the file again. Each Record call reads the entry,
 * changes one field and writes it back, so the other field is kept.
 */
using System.Text.Json;
using Serilog;
using WowLauncher.Services.Platform;

namespace WowLauncher.Services;

/// <summary>The last launcher update check, kept in update-check.json in the state folder.</summary>
public sealed class UpdateCheckLog : IUpdateCheckLog
{
    private sealed record Entry(DateTimeOffset? LastSuccess, string LastOffered);

    private readonly string _path;

    public UpdateCheckLog(IAppPaths paths)
    {
        _path = Path.Combine(paths.StateDir, "update-check.json");
    }

    public DateTimeOffset? LastSuccess => Read().LastSuccess;
    public string LastOffered => Read().LastOffered;

    /// <summary>
    /// Stored as local time with its offset.
    /// </summary>
    public void RecordReached() => Write(Read() with { LastSuccess = DateTimeOffset.Now });
    public void RecordOffered(string version) => Write(Read() with { LastOffered = version });

    /// <summary>A missing or unreadable file reads as no check yet.</summary>
    private Entry Read()
    {
        try
        {
            // A file holding JSON null deserializes to null and falls back to the empty entry.
            return File.Exists(_path) ? JsonSerializer.Deserialize<Entry>(File.ReadAllText(_path)) ?? new(null, "") : new(null, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(null, "");
        }
    }

    private void Write(Entry entry)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written in place. An IO or permission failure is only logged, so recording a check
            // never throws for those.
            File.WriteAllText(_path, JsonSerializer.Serialize(entry));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not record the update check in {Path}", _path);
        }
    }
}
