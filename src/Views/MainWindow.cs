using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using WowLauncher.Models;
using WowLauncher.Services;

namespace WowLauncher.Views;

/// <summary>
/// Frameless parchment-bordered shell. Custom title bar so we don't
/// depend on the OS chrome looking right; minimise/close wired explicitly.
/// </summary>
public partial class MainWindow : Window
{
    private IClosePreferenceService? _closePreference;
    private IShellWindowController? _shell;
    private bool _quitting;

    public MainWindow()
    {
        // Must run before the Linux override below; otherwise the BorderOnly value set in the
        // markup would replace None.
        InitializeComponent();

        // Linux: drop the system decorations entirely; the in-content titlebar is used instead.
        if (OperatingSystem.IsLinux())
            WindowDecorations = WindowDecorations.None;
    }

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag. BeginMoveDrag needs this press event, so it
        // cannot be moved out of the handler.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void OnMaximizeClick(object? sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void OnCloseClick(object? sender, RoutedEventArgs e)
        => Close();

    /// <summary>From here on a close does what LauncherConfig.CloseAction says: ask, keep running in the tray, or quit.</summary>
    public void UseCloseChoice(IClosePreferenceService preference, ShellWindowController shell)
    {
        _closePreference = preference;
        _shell = shell;
        shell.Register(this, Quit);
        Closing += OnClosing;
    }

    /// <summary>Closes for good, without asking.</summary>
    public void Quit()
    {
        _quitting = true;
        Close();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only the user's close is asked about; an application shutdown just closes.
        if (_quitting || e.CloseReason != WindowCloseReason.WindowClosing) return;
        var action = _closePreference!.Load();
        if (action == CloseAction.Quit) return;
        e.Cancel = true;
        if (action == CloseAction.Background) _shell!.HideToTray();
        else _ = AskAsync();
    }

    private async Task AskAsync()
    {
        var choice = await new ClosePromptWindow().ShowDialog<ClosePromptResult?>(this);
        if (choice is null) return;
        if (choice.Remember) _closePreference!.Save(choice.KeepRunning ? CloseAction.Background : CloseAction.Quit);
        if (choice.KeepRunning) _shell!.HideToTray();
        else Quit();
    }
}
