/*
 * Closes this Avalonia window when its SyncConflictViewModel data context raises CloseRequested,
 * moving that subscription whenever the data context changes and dropping it on close.
 */
using System;
using Avalonia.Controls;
using WowLauncher.ViewModels;

namespace WowLauncher.Views;

public partial class SyncConflictWindow : Window
{
    private SyncConflictViewModel? _hooked;

    public SyncConflictWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first, so a replaced data context can no longer
        // close this window.
        if (_hooked is not null)
            _hooked.CloseRequested -= Close;
        // A data context of any other type leaves _hooked null and nothing subscribed.
        _hooked = DataContext as SyncConflictViewModel;
        if (_hooked is not null)
            _hooked.CloseRequested += Close;
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_hooked is not null)
            _hooked.CloseRequested -= Close;
        _hooked = null;
        base.OnClosed(e);
    }
}
