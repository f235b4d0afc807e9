/*
 * Holds queued sync actions, each tied to an account, kind, optional revision, queue timestamp and
 * key, inside a container whose version starts at 1.
 */
namespace WowLauncher.Services.SettingsSync;

public sealed class PendingSyncAction
{
    public string Account { get; set; } = "";
    public PendingSyncKind Kind { get; set; }
    public string? Revision { get; set; }
    public long QueuedAt { get; set; }
    public string Key { get; set; } = "";
}

public sealed class PendingSyncFile
{
    public int Version { get; set; } = 1;
    public List<PendingSyncAction> Actions { get; set; } = [];
}
