/*
 * Window code-behind that builds its controls from markup and closes the window when the close
 * handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace WowLauncher.Views;

public partial class ProblemReportWindow : Window
{
    public ProblemReportWindow()
    {
        // Loads the XAML-defined content; named controls exist only after this call.
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
