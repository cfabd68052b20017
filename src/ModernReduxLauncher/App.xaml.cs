using System.Windows;

namespace ModernReduxLauncher
{
    public partial class App : Application
    {
    }
}
