/*
 * Finds a Steam game's install folder in the 32-bit view of the machine registry, and picks an
 * executable inside a folder.
 */
using System.IO;
using Microsoft.Win32;

namespace ModernReduxLauncher
{
    public static class Helpper
    {
        public static bool FindGamePath(string gameID, out string path)
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = machine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App {gameID}");
            // A missing key or value gives an empty path, which fails the Directory.Exists check.
            path = key?.GetValue("InstallLocation") as string ?? string.Empty;
            if (Directory.Exists(path))
                return true;
            path = string.Empty;
            return false;
        }

        public static string? FindExecutablePath(string path)
        {
            if (!Directory.Exists(path))
                return null;
            // Names are sorted, so the first .exe in that order is returned as a full path.
            return Directory.GetFiles(Path.GetFullPath(path), "*.exe").Order().FirstOrDefault();
        }
    }
}
