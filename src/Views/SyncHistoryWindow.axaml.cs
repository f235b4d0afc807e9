using Avalonia.Controls;

namespace WowLauncher.Views;

/// <summary>
/// Local modal dialog for browsing sync revisions and restoring one.
/// Owner-relative so it sits over the parent for the brief task.
/// <see cref="ViewModels.SyncHistoryViewModel.CloseRequested"/> is
/// translated into Avalonia's <see cref="Window.Close()"/>.
/// </summary>
public partial class SyncHistoryWindow : Window
{
    private ViewModels.SyncHistoryViewModel? _hooked;

    public SyncHistoryWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Rehooks the close handler per view model; without unsubscribing the old one, a replaced view
    /// model could still close this window.
    /// </summary>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_hooked is not null)
        {
            _hooked.CloseRequested -= Close;
        }

        _hooked = DataContext as ViewModels.SyncHistoryViewModel;
        if (_hooked is not null)
        {
            // Close as the handler, so raising CloseRequested closes this window.
            _hooked.CloseRequested += Close;
            // Kick the initial load as soon as the VM is hooked,
            // rather than relying on Loaded ordering.
            _hooked.LoadCommand.Execute(null);
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Unhook on close so the view model holds no reference to this window and a late
        // CloseRequested does nothing here.
        if (_hooked is not null)
        {
            _hooked.CloseRequested -= Close;
        }

        _hooked = null;
        base.OnClosed(e);
    }
}
