using Avalonia;
using Serilog;
using WowLauncher.Services.Platform;

namespace WowLauncher;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        IAppPaths paths = AppPaths.ForCurrentOs();
        // A QA screenshot run reads and writes a scratch copy of the config, never the real one.
        if (ScreenshotConfigPaths.Applies(args))
            paths = ScreenshotConfigPaths.Create(paths);

        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(paths.LogDir, "launcher.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();
        try
        {
            Log.Information("Launcher {Version} starting", App.Version);
            return BuildAvaloniaApp(paths).StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Launcher stopped on an unhandled error");
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>Also used by the XAML previewer, which passes no paths.</summary>
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(AppPaths.ForCurrentOs());

    private static AppBuilder BuildAvaloniaApp(IAppPaths paths) =>
        AppBuilder.Configure(() => new App(paths))
            .UsePlatformDetect()
            .LogToTrace();
}
