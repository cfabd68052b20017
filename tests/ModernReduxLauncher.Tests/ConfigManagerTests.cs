/*
 * Checks that saved values survive a reload from disk, and that a missing file loads nothing.
 */
namespace ModernReduxLauncher.Tests;

// ConfigManager keeps ./PERedux/config.json under the working directory: each test works in a folder of its own.
public class ConfigManagerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh temporary folder.
    /// </summary>
    public ConfigManagerTests()
        => Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void SavedValuesAreReadBackAfterLoad()
    {
        ConfigManager.AddConfigVariable("CurrentPath", "C:/Games/Redux");
        ConfigManager.AddConfigVariable("LocalVersions", new Dictionary<string, string> { ["C:/Games/Redux"] = "1.1" });

        // Reloading from disk proves that both values were written to the file.
        Assert.True(ConfigManager.LoadConfig());
        Assert.Equal("C:/Games/Redux", ConfigManager.GetConfigValue<string>("CurrentPath"));
        Assert.Equal("1.1", ConfigManager.GetConfigValue<Dictionary<string, string>>("LocalVersions")!["C:/Games/Redux"]);
    }

    [Fact]
    public void NoFileLoadsNothing()
    {
        Assert.False(ConfigManager.LoadConfig());
        // An empty config gives null for a string key.
        Assert.Null(ConfigManager.GetConfigValue<string>("CurrentPath"));
    }
}
