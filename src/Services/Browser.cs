using System.ComponentModel;
using System.Diagnostics;
using Serilog;

namespace WowLauncher.Services;

/// <summary>Opens a web page in the user's browser.</summary>
public static class Browser
{
    public static void Open(string url)
    {
        try
        {
            // The shell picks the browser: the default handler on Windows and macOS, xdg-open on Linux.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warning(ex, "Could not open {Url}", url);
        }
    }
}
