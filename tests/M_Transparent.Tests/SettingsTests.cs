namespace M_Transparent.Tests;

public class SettingsTests
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "M_Transparent",
        "settings.json");

    [Fact]
    public void SavedSettingsAreLoadedAgain()
    {
        var settings = new AppSettings
        {
            WindowMode = (int)WindowTransparencyMode.SelectedPrograms,
            OpacityPercent = 55,
            DarkMode = true,
            SelectedPrograms = { new SelectedProgramSetting { ProcessName = "notepad", OpacityPercent = 40 } }
        };
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal((int)WindowTransparencyMode.SelectedPrograms, loaded.WindowMode);
        Assert.Equal(55, loaded.OpacityPercent);
        Assert.True(loaded.DarkMode);
        Assert.Equal("notepad", Assert.Single(loaded.SelectedPrograms).ProcessName);
        Assert.Equal(40, loaded.SelectedPrograms[0].OpacityPercent);
    }

    [Fact]
    public void OldFileWithOnlyAllWindowsKeepsItsChoice()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, "{\"AllWindows\": false}");

        var loaded = AppSettings.Load();

        Assert.Null(loaded.WindowMode);
        Assert.False(loaded.AllWindows);
        Assert.Equal(80, loaded.OpacityPercent);
    }
}
