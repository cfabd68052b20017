/*
 * Installs game files from a server into gamePath and reports through the window's status text and
 * progress bar. ZipDownload streams one archive into ./PERedux/Download and extracts it over the
 * game folder. DeltaDownload compares a local and a remote hash.redux manifest and fetches only
 * the lines that differ. Both methods report any exception as status text and return false instead
 * of throwing. SetProgress writes the percentage to the static MainWindow.FileProgress, which
 * every download shares, and then updates the bar.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace ModernReduxLauncher
{
    public static class Downloader
    {
        public static async Task<bool> ZipDownload(string downloadPath, string serverURL, string gamePath, MainWindow window)
        {
            try
            {
                var zipPath = Path.Combine("./PERedux/Download/", Path.GetFileName(downloadPath));
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk in chunks rather than buffered whole in memory.
                using (var response = await window.Client.GetAsync(serverURL + downloadPath, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header, total is 0 and the progress bar is not
                    // updated.
                    var total = response.Content.Headers.ContentLength ?? 0;
                    using var source = await response.Content.ReadAsStreamAsync();
                    using var file = File.Create(zipPath);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        if (total > 0)
                            SetProgress(window, received * 100f / total);
                    }
                }

                window.SetStatusText("Unpacking " + zipPath);
                // The true argument overwrites existing game files with the archive's versions.
                ZipFile.ExtractToDirectory(zipPath, gamePath, true);
                window.SetStatusText("Installation complete");
                return true;
            }
            catch (Exception ex)
            {
                window.SetStatusText("Error: " + ex.Message);
                return false;
            }
        }

        public static async Task<bool> DeltaDownload(string downloadPath, string serverURL, string gamePath, MainWindow window)
        {
            try
            {
                // The local hash.redux must be produced before it is read below.
                if (!await window.CreateHashFile())
                    return false;
                var local = File.ReadAllLines(Path.Combine(gamePath, "hash.redux")).ToHashSet();
                var remote = (await window.Client.GetStringAsync($"{serverURL}{downloadPath}/hash.redux"))
                    .Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
                // Each manifest line begins with a relative path before the first '|'.
                var remotePaths = remote.Select(line => line.Split('|')[0]).ToHashSet();

                // Files listed locally whose path is absent from the remote manifest are deleted.
                foreach (var line in local)
                {
                    var file = line.Split('|')[0];
                    if (!remotePaths.Contains(file))
                        File.Delete(Path.Combine(gamePath, file));
                }

                // Whole lines are compared, so a file whose path is unchanged but whose other
                // fields differ is fetched again.
                var missing = remote.Where(line => !local.Contains(line)).ToList();
                for (int i = 0; i < missing.Count; i++)
                {
                    var file = missing[i].Split('|')[0];
                    window.SetStatusText($"Downloading {file} ({i + 1} / {missing.Count})");
                    // Backslashes in manifest paths become slashes for the URL.
                    var data = await window.Client.GetByteArrayAsync($"{serverURL}{downloadPath}/{file.Replace('\\', '/')}");
                    var target = Path.Combine(gamePath, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await File.WriteAllBytesAsync(target, data);
                    // Progress counts files, not bytes: after the 3rd of 4 files it is 75.
                    SetProgress(window, (i + 1) * 100f / missing.Count);
                }

                window.SetStatusText("Files up to date");
                return true;
            }
            catch (Exception ex)
            {
                window.SetStatusText("Error: " + ex.Message);
                return false;
            }
        }

        private static void SetProgress(MainWindow window, float progress)
        {
            MainWindow.FileProgress = progress;
            // Dispatcher.Invoke runs the update on the UI thread, which owns the progress bar.
            window.Dispatcher.Invoke(() => window.DownloadProgress.Value = MainWindow.FileProgress);
        }
    }
}
