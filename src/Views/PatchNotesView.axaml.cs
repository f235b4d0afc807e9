/*
 * Avalonia user control whose content is defined in its XAML markup.
 */
using Avalonia.Controls;

namespace WowLauncher.Views;

public partial class PatchNotesView : UserControl
{
    public PatchNotesView()
    {
        // Builds the XAML-defined controls; must run before using them.
        InitializeComponent();
    }
}
