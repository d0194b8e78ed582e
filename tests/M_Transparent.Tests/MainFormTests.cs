/*
 * Tests MainForm by writing a settings file, creating the form hidden as a tray start, and
 * checking window opacity, control state, the Run registry value and the saved settings. One test
 * runs the built executable under Mono instead. Settings must be written before the form is
 * created, because the form loads them in a field initialiser.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace M_Transparent.Tests;

public class MainFormTests
{
    /// <summary>
    /// 0xCCCCCCCC is 0.8 of the full 0xFFFFFFFF opacity scale.
    /// </summary>
    private const long Percent80 = 0xCCCCCCCC;

    /// <summary>
    /// Depth-first search by Text: direct children are checked first, then each child's subtree.
    /// </summary>
    private static T? Find<T>(Control parent, string text) where T : Control =>
        parent.Controls.OfType<T>().FirstOrDefault(control => control.Text == text) ??
        parent.Controls.Cast<Control>().Select(child => Find<T>(child, text)).FirstOrDefault(found => found is not null);

    private static void WriteSettings(string settingsJson)
    {
        var settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "M_Transparent",
            "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, settingsJson);
    }

    private static MainForm Open(string settingsJson)
    {
        WriteSettings(settingsJson);
        // trayStart keeps the form hidden, and the event is never signalled, so the tray
        // activation path stays idle.
        return new MainForm(trayStart: true, allowExitMenu: true, new EventWaitHandle(false, EventResetMode.AutoReset));
    }

    [Fact]
    public void SmokeTestStartsHiddenAndMakesWindowsTransparent()
    {
        // Update checks are off so the started program does no update check at startup.
        WriteSettings("{\"AutomaticUpdateChecks\": false}");
        using var window = new Terminal("Smoke");
        var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "M_Transparent.exe");
        // The test expects the smoke-test run to bring the terminal to 80% and to still be
        // running.
        using var program = Process.Start("mono", executable + " --smoke-test")!;
        try
        {
            Assert.Equal(Percent80, Desktop.WaitForOpacity(window.Window, Percent80));
            Assert.False(program.HasExited);
        }
        finally
        {
            program.Kill();
        }
    }

    [Fact]
    public void OldSettingsFileWithoutLicenceKeepsFoldersOpaque()
    {
        using var active = new Terminal("Active");
        using var other = new Terminal("Other");
        using var folder = new Terminal("CabinetWClass", "explorer");
        active.Focus();
        // AllWindows false with no WindowMode selects ActiveWindow. Folder transparency is
        // requested, but without a licence ConfigureTransparency switches it off.
        var form = Open("{\"AllWindows\": false, \"FolderTransparencyEnabled\": true, \"AutomaticUpdateChecks\": false}");

        // Only the focused terminal gets 80%; the other window and the folder-class window stay
        // opaque.
        Assert.Equal(Percent80, Desktop.Opacity(active.Window));
        Assert.Equal(Desktop.Opaque, Desktop.Opacity(other.Window));
        Assert.Equal(Desktop.Opaque, Desktop.Opacity(folder.Window));
        // Without a licence, ShowLicense disables the folder checkbox.
        Assert.False(Find<CheckBox>(form, "Explorer-Ordner transparent, Deckkraft %:")!.Enabled);

        // Closing disposes the form and with it the transparency service, which the next assertion
        // checks.
        form.Close();
        Assert.Equal(Desktop.Opaque, Desktop.Opacity(active.Window));
    }

    [Fact]
    public void ChangedSettingsAreSavedAndApplied()
    {
        var form = Open("{\"AutomaticUpdateChecks\": false}");
        object? RunValue()
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return runKey?.GetValue("M_Transparent");
        }

        // Each checkbox change saves the settings; the start box also writes the Run value.
        Find<CheckBox>(form, "Mit Windows starten")!.Checked = true;
        Find<CheckBox>(form, "Dunkler Modus")!.Checked = true;

        // The Run value holds the quoted executable path followed by --tray.
        Assert.Equal($"\"{Application.ExecutablePath}\" --tray", RunValue());
        Assert.Equal(Color.FromArgb(32, 32, 32), form.BackColor);
        Assert.True(AppSettings.Load().StartWithWindows && AppSettings.Load().DarkMode);

        // Unchecking removes the Run value again.
        Find<CheckBox>(form, "Mit Windows starten")!.Checked = false;
        Assert.Null(RunValue());
        form.Close();
    }
}
