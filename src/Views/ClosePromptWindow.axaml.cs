/*
 * Dialog that closes itself with a ClosePromptResult: whether to keep running (true) or quit
 * (false), and whether to remember that choice.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WowLauncher.Views;
public partial class ClosePromptWindow : Window
{
    public ClosePromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null (indeterminate) checkbox state counts as false.
    /// </summary>
    private bool Remember => RememberCheck.IsChecked.GetValueOrDefault();

    private void OnKeepRunningClick(object? sender, RoutedEventArgs e)
    {
        Close(new ClosePromptResult(true, Remember));
    }

    private void OnQuitClick(object? sender, RoutedEventArgs e)
    {
        Close(new ClosePromptResult(false, Remember));
    }
}
