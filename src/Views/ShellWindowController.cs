using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Tmds.DBus.Protocol;
using WowLauncher.Localization;
using WowLauncher.Services;

namespace WowLauncher.Views;

/// <summary>
/// Keeps the main window running in the tray: a tray icon whose click brings the window back and
/// whose menu quits.
/// </summary>
public sealed class ShellWindowController : IShellWindowController
{
    private readonly Func<Task<bool>> _trayHostPresent;
    private Window? _window;
    private TrayIcon? _tray;

    public ShellWindowController() : this(TrayHostPresentAsync)
    {
    }

    public ShellWindowController(Func<Task<bool>> trayHostPresent)
    {
        _trayHostPresent = trayHostPresent;
    }

    public bool IsConfigured => _window is not null;

    /// <summary>The tray icon shows only while the window is hidden; quit closes the program past the prompt.</summary>
    public void Register(Window window, Action quit)
    {
        _window = window;
        _tray = new TrayIcon
        {
            Icon = window.Icon,
            ToolTipText = window.Title,
            IsVisible = false,
            Command = new RelayCommand(RestoreFromTray),
            Menu = new NativeMenu
            {
                // The caption follows a language switch, as {loc:Tr} does in the views.
                new NativeMenuItem { [!NativeMenuItem.HeaderProperty] = (BindingBase)new TrExtension("Close_Prompt_Quit").ProvideValue(null!), Command = new RelayCommand(quit) },
            },
        };
        // Held by the application, which removes the icon when the program ends.
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { _tray });
    }

    public async void HideToTray()
    {
        if (_window is null) return;
        // Without a tray to show the icon a hidden window could not come back: it is minimised instead.
        if (!await _trayHostPresent())
        {
            _window.WindowState = WindowState.Minimized;
            return;
        }
        _tray!.IsVisible = true;
        _window.Hide();
    }

    public void RestoreFromTray()
    {
        if (_window is null) return;
        _tray!.IsVisible = false;
        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// On Linux a tray icon shows only through a StatusNotifier host (org.kde.StatusNotifierWatcher on
    /// the session bus); without one Avalonia only logs that tray icons will not work.
    /// </summary>
    private static async Task<bool> TrayHostPresentAsync()
    {
        if (!OperatingSystem.IsLinux()) return true;
        try
        {
            return (await DBusConnection.Session.ListServicesAsync()).Contains("org.kde.StatusNotifierWatcher");
        }
        catch (DBusExceptionBase ex)
        {
            Log.Warning(ex, "No session bus to ask for a tray");
            return false;
        }
    }
}
