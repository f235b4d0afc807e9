/*
 * Shows MainWindow on the headless platform over a shell from App.CreateShell and clicks its nav
 * rail the way a mouse would. The tests check which page view is in the visual tree and which nav
 * button carries the "active" class. Site link commands are checked without a window. Each test
 * gets its own temporary root, which Dispose deletes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WowLauncher.Models;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using WowLauncher.ViewModels;
using WowLauncher.Views;
using Xunit;

namespace WowLauncher.Tests;

// The shell's view models follow Loc, which the Loc tests switch: run apart from them.
[Collection("Loc")]
public sealed class ShellTests : IDisposable
{
    private readonly AppPaths _paths = AppPaths.UnderRoot(Directory.CreateTempSubdirectory("wl-shell-").FullName);

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_paths.ConfigDir)!, recursive: true);

    private MainWindowViewModel Shell(LauncherConfig config, Action<string> openUrl) =>
        App.CreateShell(config, openUrl, _paths, new ConfigService(_paths));

    [AvaloniaFact]
    public void NavRail_ClicksSwitchThePageAndTheActiveMark_AllPatchNotesOpensNotes()
    {
        var window = new MainWindow { DataContext = Shell(new LauncherConfig { LauncherShell = "v1" }, _ => { }) };
        window.Show();
        // Runs queued UI work so the window is laid out and its templates are applied before the
        // visual tree is searched.
        Dispatcher.UIThread.RunJobs();
        var nav = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("nav")).ToList();
        Assert.Equal(3, nav.Count);
        Assert.Contains("active", nav[0].Classes);
        Assert.NotEmpty(window.GetVisualDescendants().OfType<PlayView>());

        Click(window, nav[1]);
        Assert.NotEmpty(window.GetVisualDescendants().OfType<PatchNotesView>());
        Assert.Equal(new[] { false, true, false }, nav.Select(b => b.Classes.Contains("active")));

        Click(window, nav[2]);
        Assert.NotEmpty(window.GetVisualDescendants().OfType<SettingsView>());
        Assert.Equal(new[] { false, false, true }, nav.Select(b => b.Classes.Contains("active")));

        Click(window, nav[0]);
        // Back on the play page, the button is found by its exact English caption.
        Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "All patch notes"));
        Assert.NotEmpty(window.GetVisualDescendants().OfType<PatchNotesView>());
        window.Close();
    }

    [Fact]
    public void SiteLinks_OpenPagesUnderSiteBaseUrl()
    {
        var opened = new List<string>();
        var shell = Shell(new LauncherConfig { SiteBaseUrl = "http://127.0.0.1:8080/" }, opened.Add);

        shell.OpenForumCommand.Execute(null);
        shell.OpenDiscordCommand.Execute(null);
        shell.OpenDonateCommand.Execute(null);

        // Each command appends its page name to SiteBaseUrl, which here already ends in a slash.
        Assert.Equal(new[] { "http://127.0.0.1:8080/forum", "http://127.0.0.1:8080/discord", "http://127.0.0.1:8080/donate" }, opened);
    }

    internal static void Click(Window window, Control target)
    {
        // Aims at the target's centre, translated into window coordinates; the translation is null
        // when the target is not in the window's tree, and .Value then throws.
        var at = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Lets the command raised by the click finish before the caller checks the result.
        Dispatcher.UIThread.RunJobs();
    }
}
