/*
 * Checks that FindExecutablePath picks the .exe over other files, and returns null for a folder
 * with no executable, a missing folder and an empty path.
 */
namespace ModernReduxLauncher.Tests;

public class HelpperTests
{
    [Fact]
    public void FindsTheExeOfAFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "");
        File.WriteAllText(Path.Combine(folder, "Redux.exe"), "");

        // The folder is already a full path, so the expected result matches Path.GetFullPath.
        Assert.Equal(Path.Combine(folder, "Redux.exe"), Helpper.FindExecutablePath(folder));
    }

    [Fact]
    public void NoExeGivesNull()
    {
        var empty = Directory.CreateTempSubdirectory().FullName;

        Assert.Null(Helpper.FindExecutablePath(empty));
        Assert.Null(Helpper.FindExecutablePath(Path.Combine(empty, "missing")));
        // An empty path fails Directory.Exists, so it returns null.
        Assert.Null(Helpper.FindExecutablePath(string.Empty));
    }
}
