/*
 * Drives MainWindow's close button on the Avalonia headless platform and checks how the close
 * choice is applied: hiding to a tray icon, closing, or minimising when no tray host is reported.
 * Each test uses its own temporary root. Config builds a fresh service each time, so its
 * assertions check what was written to disk rather than in-memory state. Open wires the preference
 * service and a controller whose tray-host answer comes from the test. It then shows the window
 * and runs queued UI jobs before the visual tree is searched.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.Views;
using Xunit;

namespace WowLauncher.Tests;

public sealed class CloseTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("wl-close-").FullName;
    /// <summary>The config as a new start reads it from disk.</summary>
    private ConfigService Config() => new(AppPaths.UnderRoot(_root));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [AvaloniaFact]
    public void Ask_KeepRunningRemembered_HidesToTheTray_TheIconBringsItBack_AndTheNextCloseHidesAtOnce()
    {
        var window = Open(trayHost: true);

        CloseButton(window);
        // No choice is saved yet, so the first close opens the prompt. The primary answer is the
        // one this test expects to save Background.
        Answer(window, "promptPrimary");

        Assert.False(window.IsVisible);
        var tray = Assert.Single(TrayIcon.GetIcons(Application.Current!)!);
        Assert.True(tray.IsVisible);
        Assert.Equal(CloseAction.Background, Config().Load().CloseAction);

        // The tray icon's command brings the window back and hides the icon again.
        tray.Command!.Execute(null);
        Assert.True(window.IsVisible);
        Assert.False(tray.IsVisible);

        // The choice is now remembered, so no prompt is owned and the window only hides.
        CloseButton(window);
        Assert.Empty(window.OwnedWindows);
        Assert.False(window.IsVisible);
        // The close button only hides the window now, so the test ends it through Quit.
        window.Quit();
    }

    [AvaloniaFact]
    public void Ask_QuitRemembered_Closes_AndTheNextStartsCloseQuitsWithoutAsking()
    {
        var window = Open(trayHost: true);
        var closed = 0;
        window.Closed += (_, _) => closed++;

        CloseButton(window);
        Answer(window, "promptGhost");

        Assert.Equal(1, closed);
        Assert.Equal(CloseAction.Quit, Config().Load().CloseAction);

        // A second window on the same root acts as the next start. It reads Quit from disk, so its
        // close needs no prompt and raises Closed a second time.
        var next = Open(trayHost: true);
        next.Closed += (_, _) => closed++;
        CloseButton(next);
        Assert.Equal(2, closed);
    }

    [AvaloniaFact]
    public void Background_WithoutATrayHost_MinimisesInsteadOfHiding()
    {
        // Background is saved before Open. With trayHost false there is no tray to hide into, so
        // the window is expected to minimise and stay visible.
        var config = Config();
        var cfg = config.Load();
        cfg.CloseAction = CloseAction.Background;
        config.Save(cfg);
        var window = Open(trayHost: false);

        CloseButton(window);

        Assert.True(window.IsVisible);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.Quit();
    }

    private MainWindow Open(bool trayHost)
    {
        var window = new MainWindow();
        window.UseCloseChoice(new ClosePreferenceService(Config()), new ShellWindowController(() => Task.FromResult(trayHost)));
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Single fails the test unless exactly one button in the tree has the class "close".
    /// </summary>
    private static void CloseButton(MainWindow window) =>
        ShellTests.Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("close")));

    /// <summary>Ticks "Remember my choice" in the open prompt, then presses the button with that class.</summary>
    private static void Answer(MainWindow window, string buttonClass)
    {
        // This fails unless the window owns exactly one window and that window is a
        // ClosePromptWindow.
        var prompt = Assert.IsType<ClosePromptWindow>(Assert.Single(window.OwnedWindows));
        ShellTests.Click(prompt, prompt.GetVisualDescendants().OfType<CheckBox>().Single());
        ShellTests.Click(prompt, prompt.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains(buttonClass)));
    }
}
