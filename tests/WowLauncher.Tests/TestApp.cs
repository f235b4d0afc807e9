using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WowLauncher.Tests.TestApp))]

namespace WowLauncher.Tests;

/// <summary>The launcher's own App (styles, page templates) on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
