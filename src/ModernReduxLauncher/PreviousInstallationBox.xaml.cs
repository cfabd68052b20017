/*
 * One row in the list of local installations. It shows a folder and the version saved for it, and
 * launches that folder's executable when Helpper.FindExecutablePath finds one. It can also make
 * the folder the main window's active installation through MainWindow.Current.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ModernReduxLauncher
{
	/// <summary>
	/// Interaction logic for PreviousInstallationBox.xaml
	/// </summary>
	public partial class PreviousInstallationBox : UserControl
	{
        private string _gamePath = string.Empty;
        public PreviousInstallationBox()
		{
            InitializeComponent();
        }

        public PreviousInstallationBox(string gamePath, string versionName)
		{
            _gamePath = gamePath;
            InitializeComponent();
            VersionLabel.Content = versionName;
            PathLabel.Content = _gamePath;
        }

        private void PlayVersion_Click(object sender, RoutedEventArgs e)
        {
            if(Helpper.FindExecutablePath(_gamePath) is string exe)
                Process.Start(exe);
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.SetAsFolder(_gamePath);
        }
    }
}
