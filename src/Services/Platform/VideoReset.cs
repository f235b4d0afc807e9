using Serilog;
using WowLauncher.Localization;

namespace WowLauncher.Services.Platform;

/// <summary>
/// Settings → Reset video: the display settings (the <c>gx…</c> lines) leave WTF/Config.wtf, so
/// the client takes its defaults, the desktop's resolution is written when it is known, and a
/// horizon distance the client would not take goes too (HorizonFarClip).
/// </summary>
public static class VideoReset
{
    public static DisplayApplyResult Apply(string clientDirectory, string desktopResolution)
    {
        var path = Path.Combine(clientDirectory, "WTF", "Config.wtf");
        if (!File.Exists(path))
            return new(true, DisplayDecision.Keep(Loc.T("Settings_ResetVideo_Defaults")), null);
        try
        {
            var resolution = desktopResolution.Length > 0 ? desktopResolution : null;
            WtfFile.RemoveLines(path, static line => line.StartsWith("SET gx", StringComparison.OrdinalIgnoreCase),
                resolution is null ? [] : [$"SET gxResolution \"{resolution}\""]);
            if (!HorizonFarClip.Ensure(clientDirectory, Log.Logger))
                return DisplayApplyResult.NotHandled(path);
            return new(true, resolution is null
                ? DisplayDecision.Keep(Loc.T("Settings_ResetVideo_Done"))
                : new DisplayDecision(resolution, null, Loc.F("Settings_ResetVideo_DoneResolution", resolution)), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not reset the video settings in {Path}", path);
            return DisplayApplyResult.NotHandled(ex.Message);
        }
    }
}
