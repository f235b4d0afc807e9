using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;

namespace WowLauncher.Views;

/// <summary>
/// Frameless parchment-bordered shell. Custom title bar so we don't
/// depend on the OS chrome looking right; minimise/close wired explicitly.
/// </summary>
public partial class MainWindow : Window
{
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
}
