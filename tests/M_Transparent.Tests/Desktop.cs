/*
 * Test helpers that drive X11 command-line tools. Desktop runs a tool and returns its trimmed
 * output, and reads a window's opacity property once or by polling. Terminal opens an xterm under
 * a chosen window class and process name and finds its window id by a unique title.
 */
using System.Diagnostics;

namespace M_Transparent.Tests;

// Windows on the test's X server (xvfb-run), opacity read back with xprop.
internal static class Desktop
{
    /// <summary>
    /// Returned when the window has no opacity property, which is how an opaque window reads.
    /// </summary>
    public const long Opaque = -1;

    public static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    public static long Opacity(nint window)
    {
        var output = Run("xprop", $"-id {window} _NET_WM_WINDOW_OPACITY");
        var at = output.IndexOf("= ", StringComparison.Ordinal);
        // Takes the number after "= ". Example: "_NET_WM_WINDOW_OPACITY(CARDINAL) = 3435973836"
        // gives 0xCCCCCCCC.
        return at < 0 ? Opaque : long.Parse(output.Substring(at + 2));
    }

    public static long WaitForOpacity(nint window, long expected)
    {
        // Polls up to 100 times, 100 ms apart (about ten seconds), then returns the last reading
        // for the caller to assert on.
        for (var attempt = 0; attempt < 100 && Opacity(window) != expected; attempt++)
        {
            Thread.Sleep(100);
        }

        return Opacity(window);
    }
}

// An xterm with the given window class, started under the given process name.
internal sealed class Terminal : IDisposable
{
    private readonly Process _process;

    public Terminal(string windowClass, string program = "xterm")
    {
        // Copying xterm under another file name changes the process name, while the window class
        // comes from -class.
        var path = Path.Combine(Path.GetTempPath(), "M_Transparent.Tests", program);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Desktop.Run("cp", $"/usr/bin/xterm {path}");
        // A fresh title makes the xdotool search match only this window.
        var title = Guid.NewGuid().ToString("N");
        _process = Process.Start(path, $"-class {windowClass} -T {title}")!;
        // search --sync waits for the window. If none shows within 10 seconds, the output is empty
        // and the parse throws.
        Window = (nint)long.Parse(Desktop.Run("timeout", $"10 xdotool search --sync --onlyvisible --name {title}"));
    }

    public nint Window { get; }

    public void Focus() => Desktop.Run("xdotool", $"windowfocus --sync {Window}");

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
