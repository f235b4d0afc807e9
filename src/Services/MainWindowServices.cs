using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using WowLauncher.Services.Platform;
using WowLauncher.ViewModels;
using WowLauncher.Views;

namespace WowLauncher.Services;

/// <summary>
/// What the pages ask of the main window: its folder picker, its clipboard, its screen's size and
/// the problem report dialog over it. Each call finds the main window anew; without one it does
/// nothing.
/// </summary>
public sealed class MainWindowServices : IFolderPickerService, IClipboardService, IDisplayResolution
{
    private static Window? Main => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public async Task<string?> PickFolderAsync(string title, string? startAt = null)
    {
        if (Main is not { } window) return null;
        var start = Directory.Exists(startAt) ? await window.StorageProvider.TryGetFolderFromPathAsync(startAt) : null;
        var picked = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, SuggestedStartLocation = start });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    public async Task<bool> SetTextAsync(string text)
    {
        if (Main?.Clipboard is not { } clipboard) return false;
        await clipboard.SetTextAsync(text);
        return true;
    }

    /// <summary>The main window's screen as "width x height" in pixels; empty when unknown.</summary>
    public string Current() =>
        Main is { } window && (window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary) is { } screen
            ? $"{screen.Bounds.Width}x{screen.Bounds.Height}" : "";

    public Task ShowProblemReport(ProblemReportViewModel report) =>
        Main is { } window ? new ProblemReportWindow { DataContext = report }.ShowDialog(window) : Task.CompletedTask;
}
