/*
 * Tests WindowTransparencyService directly on test terminals: Start configures and enables it, and
 * each test reads opacity back with xprop. With no form to marshal events, the tests that need
 * focus or new-window handling subscribe the service's own Apply methods to its events. Disposing
 * the service is expected to restore every window.
 */
namespace M_Transparent.Tests;

public class TransparencyTests
{
    /// <summary>
    /// Opacity values on the 0xFFFFFFFF scale: 0xCC, 0xB0 and 0x80 out of 0xFF in every byte give
    /// 80%, about 69% and about 50%.
    /// </summary>
    private const long Percent80 = 0xCCCCCCCC;
    private const long Percent69 = 0xB0B0B0B0;
    private const long Percent50 = 0x80808080;

    private static WindowTransparencyService Start(
        WindowTransparencyMode mode,
        bool folders = false,
        bool taskbar = false,
        params SelectedProgramSetting[] programs)
    {
        var service = new WindowTransparencyService();
        // General opacity is 80%; folders and taskbar get 69% when those switches are on.
        service.Configure(80, mode, folders, 69, taskbar, 69, programs);
        service.Enable();
        return service;
    }

    [Fact]
    public void AllWindowsGetTheChosenOpacity()
    {
        using var first = new Terminal("First");
        using var second = new Terminal("Second");
        using var service = Start(WindowTransparencyMode.AllWindows);

        Assert.Equal(Percent80, Desktop.Opacity(first.Window));
        Assert.Equal(Percent80, Desktop.Opacity(second.Window));
    }

    [Fact]
    public void OnlyTheActiveWindowFollowingTheFocus()
    {
        using var first = new Terminal("First");
        using var second = new Terminal("Second");
        first.Focus();
        using var service = Start(WindowTransparencyMode.ActiveWindow);
        // Wires focus changes straight to the service, the job MainForm does through BeginInvoke.
        service.ForegroundWindowChanged += service.ApplyForegroundWindow;

        Assert.Equal(Percent80, Desktop.Opacity(first.Window));
        Assert.Equal(Desktop.Opaque, Desktop.Opacity(second.Window));

        second.Focus();

        // Moving focus moves the 80% to the newly focused window, and the previously focused one
        // returns to opaque.
        Assert.Equal(Percent80, Desktop.WaitForOpacity(second.Window, Percent80));
        Assert.Equal(Desktop.Opaque, Desktop.Opacity(first.Window));
    }

    [Fact]
    public void SelectedProgramsAtTheirOwnOpacity()
    {
        using var selected = new Terminal("Editor");
        using var other = new Terminal("Other", "otherterm");
        using var service = Start(
            WindowTransparencyMode.SelectedPrograms,
            programs: new SelectedProgramSetting { ProcessName = " XTerm.exe ", OpacityPercent = 50 });

        Assert.Equal(Percent50, Desktop.Opacity(selected.Window));
        Assert.Equal(Desktop.Opaque, Desktop.Opacity(other.Window));
    }

    [Fact]
    public void ExplorerFoldersAtTheirOwnOpacity()
    {
        using var folder = new Terminal("CabinetWClass", "explorer");
        using var lookalike = new Terminal("CabinetWClass");
        using var service = Start(WindowTransparencyMode.AllWindows, folders: true);

        // Only a CabinetWClass window whose process is named explorer gets the folder opacity; the
        // same class under xterm is treated as an ordinary window at 80%.
        Assert.Equal(Percent69, Desktop.Opacity(folder.Window));
        Assert.Equal(Percent80, Desktop.Opacity(lookalike.Window));
    }

    [Fact]
    public void TaskbarOnlyWhenSwitchedOn()
    {
        using var taskbar = new Terminal("Shell_TrayWnd");
        using (Start(WindowTransparencyMode.AllWindows))
        {
            // Even in AllWindows mode, the taskbar class stays opaque unless the taskbar switch is
            // on.
            Assert.Equal(Desktop.Opaque, Desktop.Opacity(taskbar.Window));
        }

        using var service = Start(WindowTransparencyMode.AllWindows, taskbar: true);
        Assert.Equal(Percent69, Desktop.Opacity(taskbar.Window));
    }

    [Fact]
    public void DisposeRestoresEveryWindow()
    {
        using var window = new Terminal("First");
        using (Start(WindowTransparencyMode.AllWindows))
        {
            Assert.Equal(Percent80, Desktop.Opacity(window.Window));
        }

        Assert.Equal(Desktop.Opaque, Desktop.Opacity(window.Window));
    }

    [Fact]
    public void WindowShownAfterEnableIsPickedUp()
    {
        using var service = Start(WindowTransparencyMode.AllWindows);
        // Subscribed after Enable, so only windows shown later reach this handler.
        service.WindowShown += service.ApplyShownWindow;

        using var window = new Terminal("Late");

        Assert.Equal(Percent80, Desktop.WaitForOpacity(window.Window, Percent80));
    }
}
