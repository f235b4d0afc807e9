using WowLauncher.Models;
using WowLauncher.Services;

namespace WowLauncher.Startup;

/// <summary>
/// The facts collected by the init steps for the Login Gate.
/// </summary>
public sealed class InitFacts
{
    /// <summary>
    /// Null until a step sets it.
    /// </summary>
    public LauncherConfig? Config { get; internal set; }
    public LauncherUpdateNotice? UpdateNotice { get; internal set; }
    public bool UpdateSwapStarted { get; internal set; }
    public string? UpdateStalledVersion { get; internal set; }
    public bool CdnReachable { get; internal set; }
    /// <summary>
    /// Realms and Installs start empty rather than null, so a reader sees no entries before any
    /// step sets them.
    /// </summary>
    public IReadOnlyList<RealmProbe> Realms { get; internal set; } = Array.Empty<RealmProbe>();
    public IReadOnlyDictionary<int, string> Installs { get; internal set; } = new Dictionary<int, string>();
}
