using System.Diagnostics;

namespace WowLauncher.Services.Platform;

public interface IGameProcessDetector
{
    bool IsGameRunning(string expectedExePath);
}

/// <summary>
/// Finds a running game client by its executable's name: Windows names the process without
/// ".exe", Wine keeps the whole file name.
/// </summary>
public sealed class GameProcessDetector : IGameProcessDetector
{
    public bool IsGameRunning(string expectedExePath)
    {
        var exe = Path.GetFileName(expectedExePath);
        var all = Process.GetProcesses();
        try
        {
            return all.Any(p => string.Equals(p.ProcessName, exe, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(p.ProcessName, Path.GetFileNameWithoutExtension(exe), StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            foreach (var p in all) p.Dispose();
        }
    }
}
