/*
 * Code-behind for an Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace WowLauncher.Views;

public partial class PlayView : UserControl
{
    public PlayView()
    {
        // Loads the AXAML layout; named controls exist only after this call.
        InitializeComponent();
    }
}
