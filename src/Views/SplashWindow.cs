using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WowLauncher.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        // Must run before UpdateMotion, which looks up the Splash border defined in XAML.
        AvaloniaXamlLoader.Load(this);
        if (OperatingSystem.IsLinux())
            WindowDecorations = WindowDecorations.None;
        // Runs before the window is shown, so "live" is cleared until the IsVisible change starts
        // the motion.
        UpdateMotion();
    }

    // The motion lives on class="live": the wick and orbit animations are
    // keyframe driven and infinite, so they only run while the window is
    // visible and not minimized.
    void UpdateMotion()
    {
        bool run = IsVisible && WindowState != WindowState.Minimized;
        var splash = this.FindControl<Border>("Splash");
        if (splash is { })
            splash.Classes.Set("live", run);
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == Window.WindowStateProperty
            || change.Property == Avalonia.Visual.IsVisibleProperty)
            UpdateMotion();
    }
}
