using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WowLauncher.Views;

/// <summary>The Settings tab: launcher language, game paths and other options.</summary>
public partial class SettingsView : UserControl
{
}
