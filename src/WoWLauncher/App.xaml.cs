using System.Windows;

namespace WoWLauncher
{
    public partial class App : Application
    {
    }
}
