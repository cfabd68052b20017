/*
 * Drives the launcher window: it picks a game folder, fetches the server's version list, installs
 * or updates the selected version, and lets the user hash and repair an installation. The
 * constructor takes the folder from saved config or a search and reads the installed version from
 * that folder. It then starts fetching the version list without awaiting it. Install work runs on
 * a thread-pool task, so every control change made from there goes through the Dispatcher, and
 * ToggleLeftSideControls locks the left-side controls until the work ends. GetVersionNumber
 * refreshes the shared _currentVersion, and CheckForUpdates compares it with the selection to set
 * the Install button.
 */
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ModernReduxLauncher
{
    public partial class MainWindow : Window
    {
        private const string GameID = "939510";
        /// <summary>
        /// The server base URL comes from REDUX_SERVER_URL when that is set. It is used as a plain
        /// prefix, so paths such as Deploy/version.txt are appended directly and it must end with a
        /// slash.
        /// </summary>
        private static readonly string ServerURL = Environment.GetEnvironmentVariable("REDUX_SERVER_URL") ?? "http://203.0.113.10/";
        private string _gamePath = string.Empty;
        private string _currentVersion = string.Empty;
        private System.Net.Http.HttpClient _client;
        /// <summary>
        /// Maps each version name from the server list to its path under Deploy/. Keys are the
        /// names without the " (Latest)" suffix.
        /// </summary>
        private readonly Dictionary<string, string> _versionList = new();
        /// <summary>
        /// Created on first access and reused for every request after that. The setter lets another
        /// client replace it.
        /// </summary>
        public System.Net.Http.HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    _client = new System.Net.Http.HttpClient();
                }

                return _client;
            }
            set => _client = value;
        }

        public static float FileProgress;
        /// <summary>
        /// Set by the constructor so PreviousInstallationBox rows can reach this window through
        /// SetAsFolder.
        /// </summary>
        public static MainWindow? Current { get; private set; }

        public MainWindow()
        {
            Current = this;
            InitializeComponent();

            Setup();
            GetVersionNumber();
            // Started without awaiting, so the window opens while the list downloads.
            // GetVersionNumber above runs while the list is still empty, so its CheckForUpdates
            // call returns early without touching the Install button.
            GetVersionList();
        }

        private void Setup()
        {
            // A saved CurrentPath takes priority. Helpper.FindGamePath is tried only when the
            // config fails to load or has no such string, and a failed search is reported in the
            // status label.
            if (ConfigManager.LoadConfig() && ConfigManager.GetConfigValue<string>("CurrentPath") is string path)
                _gamePath = path;
            else if (!Helpper.FindGamePath(GameID, out _gamePath))
                StatusLabel.Text = "Path to game couldn't be found";
            InstallationPathLabel.Text = $"Installation Path: \n{_gamePath}";
            // Play is enabled only when Helpper.FindExecutablePath finds an executable in the
            // folder.
            PlayButton.IsEnabled = Helpper.FindExecutablePath(_gamePath) != null;

            SetProgressBarVisibility(Visibility.Hidden);
            VersionListBox.Items.Clear();

            SetupLocalVersions();
        }

        private void SetupLocalVersions()
        {
            PlayableVersionsList.Items.Clear();
            // LocalVersions maps an installation folder to its installed version name, and each
            // pair becomes one row.
            var versions = ConfigManager.GetConfigValue<Dictionary<string, string>>("LocalVersions");
            if (versions == null)
            {
                SetStatusText("No local game instances found");
                return;
            }

            foreach (var (path, version) in versions)
            {
                PlayableVersionsList.Items.Add(new PreviousInstallationBox(path, version));
            }
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if(Helpper.FindExecutablePath(_gamePath) is string exe)
                System.Diagnostics.Process.Start(exe);
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // With no folder set, the dialog opens first. The install stops only when
            // ShowFolderDialog returns false, which happens when the user declines a non-empty
            // folder.
            if (_gamePath == string.Empty && !ShowFolderDialog())
            {
                SetStatusText("Folder not set");
                return;
            }

            // Relative path, so it resolves against the process's current directory.
            var downloadFolder = "./PERedux/Download/";
            if (!Directory.Exists(downloadFolder))
            {
                try
                {
                    Directory.CreateDirectory(downloadFolder);
                }
                catch (UnauthorizedAccessException ex)
                {
                    StatusLabel.Text = "Error: " + ex.Message;
                    Console.WriteLine(ex.Message);
                    return;
                }
            }

            // Runs the download off the UI thread, and DownloadFiles makes its own UI updates
            // through the Dispatcher.
            await Task.Run(DownloadFiles);

            InstallButton.Content = "Install";
        }

        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleLeftSideControls(false);
            var created = await CreateHashFile();
            if (created)
                SetStatusText("Hash file created.");
            SetProgressBarVisibility(Visibility.Hidden);

            // Repair needs the installed version name to be a key in the server list. Otherwise
            // the method ends here with the controls re-enabled.
            if (!created || !_versionList.TryGetValue(_currentVersion, out var downloadPath))
            {
                ToggleLeftSideControls(true);
                return;
            }

            // Versions whose server path is a .zip are reported as not verifiable. Any other path
            // is offered a DeltaDownload into the game folder once the user confirms.
            if (downloadPath.EndsWith(".zip"))
                SetStatusText($"No verifiable version exists for {_currentVersion}");
            else
            {
                var msgResult = MessageBox.Show("Do you want download missing files? \nUnverified files will be deleted",
                    "Install content", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if(msgResult == MessageBoxResult.Yes)
                    await Downloader.DeltaDownload("Deploy/" + downloadPath, ServerURL, _gamePath, this);
            }

            ToggleLeftSideControls(true);
        }

        private bool ShowFolderDialog()
        {
            OpenFolderDialog ofd = new();
            if (_gamePath != null && _gamePath != string.Empty)
                ofd.InitialDirectory = Path.GetFullPath(_gamePath);
            // When the dialog is cancelled, _gamePath keeps its previous value, SetAsFolder below
            // still runs with it, and the method returns true.
            if (ofd.ShowDialog() == true)
            {
                // A non-empty folder needs explicit confirmation. Declining returns false and
                // leaves _gamePath unchanged.
                if (Directory.EnumerateFileSystemEntries(ofd.FolderName).Any())
                {
                    var msgResult = MessageBox.Show("Files in this directory may be modiefied or deleted \n" +
                        "Are you sure you want to select this directory as the installation folder?", 
                        "Directory confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (msgResult != MessageBoxResult.Yes)
                        return false;
                }
                _gamePath = ofd.FolderName;
            }

            SetAsFolder(_gamePath);
            return true;
        }

        /// <summary>
        /// Makes path the active installation. It updates Play and the path label, rereads the
        /// installed version, records the folder under LocalVersions only when it holds an
        /// executable, and saves it as CurrentPath for the next start.
        /// </summary>
        public void SetAsFolder(string path)
        {
            _gamePath = path;
            var exists = Helpper.FindExecutablePath(path) != null;
            PlayButton.IsEnabled = exists;
            InstallationPathLabel.Text = $"Installation Path: \n{_gamePath}";
            GetVersionNumber();
            if (exists)
                SavePlayableVersion(path, _currentVersion);
            ConfigManager.AddConfigVariable("CurrentPath", _gamePath);
        }

        private void FolderButton_Click(object sender, RoutedEventArgs e)
            => ShowFolderDialog();

        private async Task GetVersionList()
        {
            try
            {
                SetStatusText("Getting versions");
                // version.txt holds one name|path entry per line. The split drops blank lines and
                // both line-ending characters.
                var response = await (await Client.GetAsync($"{ServerURL}Deploy/version.txt", System.Net.Http.HttpCompletionOption.ResponseContentRead)).Content.ReadAsStringAsync();
                VersionListBox.Items.Clear();
                var versions = response.Split(['\n','\r'], StringSplitOptions.RemoveEmptyEntries);

                foreach (var version in versions)
                {
                    var arr = version.Split('|');
                    var name = arr[0];
                    var path = arr[1];
                    // A line without a '|' throws when arr[1] is read, and a repeated name makes
                    // Add throw. Either case lands in the general catch below, which stops the
                    // loop with the entries read so far kept and shows the message.
                    _versionList.Add(name, path);
                    VersionListBox.Items.Add((VersionListBox.Items.Count == 0) ? $"{name} (Latest)" : name);
                }

                if (VersionListBox.Items.Count > 0)
                    VersionListBox.SelectedIndex = 0;

                SetStatusText("Versions retrieved");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Shows the inner exception's message when there is one, and the HttpRequestError
                // value otherwise.
                SetStatusText(ex.InnerException != null ? ex.InnerException.Message : ex.HttpRequestError.ToString());

                return;
            }
            catch (Exception ex)
            {
                SetStatusText(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Marshals to the UI thread, so background tasks such as DownloadFiles and VerifyFiles can
        /// call it.
        /// </summary>
        public void SetStatusText(string text) => Dispatcher.Invoke(() => StatusLabel.Text = text);

        private async Task DownloadFiles()
        {
            //Cancel Invoke if the game path isn't valid
            if (_gamePath == null || _gamePath == string.Empty || !Path.Exists(_gamePath))
            {
                SetStatusText("Error: Installation path is empty");
                return;
            }

            if (Dispatcher.Invoke(() => VersionListBox.Items.Count < 0 || VersionListBox.SelectedIndex < 0))
            {
                SetStatusText("No version selected");
                return;
            }
            string downloadPath = string.Empty;
            string versionPath = string.Empty;
            string versionNumber = string.Empty;

            //All control changes occur on UI thread
            Dispatcher.Invoke(() =>
            {
                versionNumber = CleanVersionName((string)VersionListBox.SelectedItem);
                versionPath = _versionList[versionNumber];
                downloadPath = "Deploy/" + versionPath;
                StatusLabel.Text = "Downloading files" + downloadPath;
                InstallButton.Content = "Downloading";
                DownloadProgress.Visibility = Visibility.Visible;
                ProgressIcon.Visibility = Visibility.Visible;
                ToggleLeftSideControls(false);
            });

            bool success = false;

            // A .zip path is fetched through ZipDownload, and any other path goes through
            // DeltaDownload.
            if (downloadPath.EndsWith(".zip"))
                success = await Downloader.ZipDownload(downloadPath, ServerURL, _gamePath, this);
            else
                success = await Downloader.DeltaDownload(downloadPath, ServerURL, _gamePath, this);

            // Only a successful download records the folder in LocalVersions, writes
            // version.redux, and refreshes _currentVersion and the Install button.
            if (success)
                Dispatcher.Invoke(() =>
                {
                    SavePlayableVersion(_gamePath, versionNumber);
                    SaveVersionNumber(versionNumber);
                    GetVersionNumber();
                });

            Dispatcher.Invoke(() => {
                DownloadProgress.Visibility = Visibility.Hidden;
                ProgressIcon.Visibility = Visibility.Hidden;
                ToggleLeftSideControls(true);

                // Once the controls are re-enabled, Install stays disabled after a success and
                // enabled after a failure.
                InstallButton.IsEnabled = !success;
            });
        }

        private void SavePlayableVersion(string path, string versionName)
        {
            var versions = ConfigManager.GetConfigValue<Dictionary<string, string>>("LocalVersions");
            if (versions == null)
                versions = new();
            // Keyed by folder, so saving a new version for the same folder replaces the old entry.
            // The on-screen list is then rebuilt from config.
            versions[path] = versionName;
            ConfigManager.AddConfigVariable("LocalVersions", versions);

            SetupLocalVersions();
        }

        private void ToggleLeftSideControls(bool toggle)
        {
            InstallButton.IsEnabled = toggle;
            FolderButton.IsEnabled = toggle;
            VerifyButton.IsEnabled = toggle;
            VersionListBox.IsEnabled = toggle;
        }

        private static string CleanVersionName(string name) => name.Replace(" (Latest)", "");

        private void DownloadProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (e == null || ProgressIcon == null) return;
            // Centers the icon on the fill edge, treating NewValue as a percentage: a width of 400
            // and a value of 25 give 100 minus half the icon width.
            ProgIconTranslate.X = (DownloadProgress.Width * (e.NewValue * 0.01)) - (ProgressIcon.Width / 2);
        }
        private void GetVersionNumber()
        {
            // version.redux is read first, and the older version.txt only when version.redux is
            // missing. Only the first line counts, and with neither file the version is "None".
            var versionPath = Path.Combine(_gamePath, "version.redux");
            _currentVersion = "None";
            if (File.Exists(versionPath))
            {
                _currentVersion = File.ReadLines(versionPath).First();
            }
            else
            {
                var oldVersionPath = Path.Combine(_gamePath, "version.txt");
                if (File.Exists(oldVersionPath))
                {
                    _currentVersion = File.ReadLines(oldVersionPath).First();
                }
            }
            VersionNumberLabel.Content = _currentVersion;

            CheckForUpdates();
        }

        /// <summary>
        /// With no installed version, Install is enabled. A different selected version enables it
        /// as Update, and a matching one disables it.
        /// </summary>
        private void CheckForUpdates()
        {
            if (VersionListBox.Items.Count < 1 || VersionListBox.SelectedItem == null)
                return;
            if (_currentVersion != "" && _currentVersion != "None")
            {
                var downloadVersion = CleanVersionName((string)VersionListBox.SelectedItem);
                if (downloadVersion != _currentVersion)
                {
                    InstallButton.Content = "Update";
                    InstallButton.IsEnabled = true;
                }
                else
                {
                    InstallButton.Content = "Install";
                    InstallButton.IsEnabled = false;
                }
            }
            else
            {
                InstallButton.Content = "Install";
                InstallButton.IsEnabled = true;
            }
        }

        private void SaveVersionNumber(string versionNum)
        {
            File.WriteAllText(Path.Combine(_gamePath, "version.redux"), versionNum);
        }

        /// <summary>
        /// Hashes the folder on a worker task and writes the list to hash.redux in the game folder.
        /// Any exception is shown in the status label and reported as false.
        /// </summary>
        public async Task<bool> CreateHashFile()
        {
            SetStatusText("Creating hash file");

            try
            {
                var verified = await Task.Run(VerifyFiles);
                File.WriteAllText(Path.Combine(_gamePath, "hash.redux"), verified);
                return true;
            }
            catch (Exception ex)
            {
                SetStatusText(ex.Message);
                return false;
            }
        }

        private Task<string> VerifyFiles()
        {
            // .log files and the launcher's own .redux files are skipped, so version.redux and an
            // earlier hash.redux never enter the list.
            var files = Directory.GetFiles(_gamePath, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".log") && !f.EndsWith(".redux")).ToList();
            Dispatcher.Invoke(() => 
            { 
                DownloadProgress.Value = 0; 
                SetProgressBarVisibility(Visibility.Visible); 
            });
            var verified = new List<string>();
            float ProgressValue = 0;
            int processed = 0;
            var cancelSource = new CancellationTokenSource();
            var cancelToken = cancelSource.Token;
            // A separate task repaints the bar and counter in a loop from the shared processed and
            // ProgressValue variables until the finally block cancels it.
            Task.Run(() =>
            {
                cancelToken.ThrowIfCancellationRequested();
                while (true)
                {
                    Dispatcher.Invoke(() =>
                    {
                        DownloadProgress.Value = ProgressValue;
                        StatusLabel.Text = $"Hashing files: {processed} / {files.Count}";
                    });
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }
                }
            }, cancelSource.Token);
            try
            {
                for (processed = 0; processed < files.Count; processed++)
                {
                    string file = files[processed];
                    using var md5 = MD5.Create();

                    // The path relative to the game folder is found by dropping _gamePath plus one
                    // separator: with _gamePath C:\Game, the file C:\Game\Data\a.pak gives
                    // Data\a.pak.
                    string filePath = file[(_gamePath.Length + 1)..];
                    // The lowercased relative path is hashed ahead of the contents, so the digest
                    // changes when a file moves to a different path (case aside) as well as when
                    // its bytes change.
                    var data = Encoding.UTF8.GetBytes(filePath.ToLower());
                    md5.TransformBlock(data, 0, data.Length, data, 0);

                    // A 32 MiB read buffer (8 × 4096 × 1024 bytes), allocated again for each file.
                    var buffer = new byte[8 * 4096 * 1024];
                    using var stream = File.OpenRead(file);
                    var readLength = stream.Read(buffer);
                    while (readLength > 0)
                    {
                        md5.TransformBlock(buffer, 0, readLength, null, 0);
                        readLength = stream.Read(buffer);
                    }

                    // Closes the digest with an empty final block, since all the data has already
                    // gone through TransformBlock.
                    md5.TransformFinalBlock(buffer, 0, 0);
                    if (md5.Hash != null)
                        verified.Add($"{filePath}|{Convert.ToHexStringLower(md5.Hash)}");

                    // Computed after each file but before processed increments, so with 4 files
                    // the bar shows 0, 25, 50, then 75.
                    ProgressValue = (float)processed / files.Count * 100;
                }
            }
            finally
            {
                cancelSource.Cancel();
            }
            // All the work above runs synchronously, and the finished string is wrapped in a
            // completed task.
            return Task.FromResult(string.Join("\n", verified));
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckForUpdates();
        }

        private void SetProgressBarVisibility(Visibility visibility)
        {
            DownloadProgress.Visibility = visibility;
            ProgressIcon.Visibility = visibility;
        }
    }
}
