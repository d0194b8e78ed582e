/*
 * Checks that AppSettings.Save followed by Load gives back the mode, opacity, dark mode and nested
 * program list unchanged.
 */
namespace M_Transparent.Tests;

public class SettingsTests
{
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
        // Assert.Single also checks that exactly one program was restored.
        Assert.Equal("notepad", Assert.Single(loaded.SelectedPrograms).ProcessName);
        Assert.Equal(40, loaded.SelectedPrograms[0].OpacityPercent);
    }
}
