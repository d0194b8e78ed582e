/*
 * Makes other top-level windows translucent by turning them into layered windows with an alpha
 * value, and later puts back their original style and layered settings. Configure turns
 * percentages into alpha bytes and sets the mode; it changes no window itself. Enable and the
 * Apply methods run ReconcileWindows. That method enumerates all top-level windows and works out
 * the wanted alpha for each: taskbars and Explorer folder windows by their own settings, and all
 * other windows by the mode. It restores tracked windows that are no longer wanted and sets only
 * the alphas that changed. Two WinEvent hooks raise WindowShown and ForegroundWindowChanged, and
 * reconciling happens only when ApplyShownWindow or ApplyForegroundWindow is called.
 */
using System.Diagnostics;
using System.Text;

namespace M_Transparent;

internal sealed class WindowTransparencyService : IDisposable
{
    /// <summary>
    /// GA_ROOT for GetAncestor: a window whose root ancestor is itself is a top-level window.
    /// </summary>
    private const uint GaRoot = 2;

    /// <summary>
    /// The delegates are kept in fields so the garbage collector cannot collect them while the
    /// native hooks still call them.
    /// </summary>
    private readonly NativeMethods.WinEventDelegate _showCallback;
    private readonly NativeMethods.WinEventDelegate _foregroundCallback;
    /// <summary>
    /// Holds each window's state from before its first change. An entry means this service changed
    /// that window and must restore it.
    /// </summary>
    private readonly Dictionary<nint, WindowState> _originalStates = [];
    /// <summary>
    /// Holds the last alpha that was set successfully. Removing an entry forces the next reconcile
    /// to set it again.
    /// </summary>
    private readonly Dictionary<nint, byte> _appliedAlphas = [];
    private readonly int _ownProcessId = Environment.ProcessId;
    private nint _showHook;
    private nint _foregroundHook;
    private bool _enabled;
    /// <summary>
    /// 80 percent becomes 204, and 69 percent becomes 176.
    /// </summary>
    private byte _alpha = PercentToAlpha(80);
    private WindowTransparencyMode _mode;
    /// <summary>
    /// Keys are process names without extension and match case-insensitively.
    /// </summary>
    private Dictionary<string, byte> _selectedProgramAlphas =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _folderTransparencyEnabled;
    private byte _folderAlpha = PercentToAlpha(69);
    private bool _taskbarTransparencyEnabled;
    private byte _taskbarAlpha = PercentToAlpha(69);

    public event Action? ForegroundWindowChanged;
    public event Action<nint>? WindowShown;

    public WindowTransparencyService()
    {
        _showCallback = OnWindowShown;
        _foregroundCallback = OnForegroundChanged;
        // Thread and process 0 hook events from all processes. Out-of-context callbacks arrive
        // through the message loop of the thread that set the hook.
        _showHook = NativeMethods.SetWinEventHook(
            NativeMethods.EVENT_OBJECT_SHOW,
            NativeMethods.EVENT_OBJECT_SHOW,
            0,
            _showCallback,
            0,
            0,
            NativeMethods.WINEVENT_OUTOFCONTEXT);
        _foregroundHook = NativeMethods.SetWinEventHook(
            NativeMethods.EVENT_SYSTEM_FOREGROUND,
            NativeMethods.EVENT_SYSTEM_FOREGROUND,
            0,
            _foregroundCallback,
            0,
            0,
            NativeMethods.WINEVENT_OUTOFCONTEXT);
    }

    public void Configure(
        int opacityPercent,
        WindowTransparencyMode mode,
        bool folderTransparencyEnabled,
        int folderOpacityPercent,
        bool taskbarTransparencyEnabled,
        int taskbarOpacityPercent,
        IEnumerable<SelectedProgramSetting> selectedPrograms)
    {
        _alpha = PercentToAlpha(opacityPercent);
        _mode = mode;
        _folderTransparencyEnabled = folderTransparencyEnabled;
        _folderAlpha = PercentToAlpha(folderOpacityPercent);
        _taskbarTransparencyEnabled = taskbarTransparencyEnabled;
        _taskbarAlpha = PercentToAlpha(taskbarOpacityPercent);
        // Blank names are dropped, and a name such as " Notepad.exe" becomes the key "Notepad".
        // When names repeat, the last entry's opacity wins.
        _selectedProgramAlphas = selectedPrograms
            .Where(item => !string.IsNullOrWhiteSpace(item.ProcessName))
            .GroupBy(
                item => Path.GetFileNameWithoutExtension(item.ProcessName.Trim()),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => PercentToAlpha(group.Last().OpacityPercent),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 50 percent gives 127.5 and becomes 128. Out-of-range
    /// input is clamped: 120 gives 306, which becomes 255, and -10 becomes 0.
    /// </summary>
    private static byte PercentToAlpha(int percent) =>
        (byte)Math.Clamp((int)Math.Round(percent * 255.0 / 100.0), 0, 255);

    public void Enable()
    {
        _enabled = true;
        ApplyCurrentMode();
    }

    public void ApplyCurrentMode()
    {
        if (!_enabled)
        {
            return;
        }

        ReconcileWindows();
    }

    /// <summary>
    /// Disabling first makes the hook callbacks and Apply methods do nothing from here on.
    /// </summary>
    public void ResetAll()
    {
        _enabled = false;
        RestoreAll();
    }

    private void ReconcileWindows()
    {
        var desiredAlphas = BuildDesiredAlphas();
        // The key list is copied with ToArray because Restore removes entries during the loop.
        // Windows that are no longer wanted or that were destroyed get their original state back.
        foreach (var staleWindow in _originalStates.Keys.ToArray())
        {
            if (!desiredAlphas.ContainsKey(staleWindow) ||
                !NativeMethods.IsWindow(staleWindow))
            {
                Restore(staleWindow);
            }
        }

        foreach (var (window, alpha) in desiredAlphas)
        {
            // If ApplyWindow fails, no applied entry is stored, so the next reconcile tries that
            // window again.
            if (!_appliedAlphas.TryGetValue(window, out var currentAlpha) ||
                currentAlpha != alpha)
            {
                if (ApplyWindow(window, alpha))
                {
                    _appliedAlphas[window] = alpha;
                }
            }
        }
    }

    private Dictionary<nint, byte> BuildDesiredAlphas()
    {
        var desiredAlphas = new Dictionary<nint, byte>();
        // The foreground window is read once, before enumeration. Other modes use 0, which is
        // never a valid window.
        var foregroundWindow = _mode == WindowTransparencyMode.ActiveWindow
            ? NativeMethods.GetForegroundWindow()
            : 0;

        NativeMethods.EnumWindows((window, _) =>
        {
            // Taskbar and folder windows follow only their own switches, in every mode, and never
            // reach the mode rules. So in ActiveWindow mode an unfocused folder window still gets
            // the folder alpha.
            if (IsTaskbarWindow(window))
            {
                if (_taskbarTransparencyEnabled)
                {
                    desiredAlphas[window] = _taskbarAlpha;
                }

                return true;
            }

            if (IsFolderWindow(window))
            {
                if (_folderTransparencyEnabled)
                {
                    desiredAlphas[window] = _folderAlpha;
                }

                return true;
            }

            // In this mode only listed processes are changed, each with its own alpha; _alpha is
            // not used.
            if (_mode == WindowTransparencyMode.SelectedPrograms)
            {
                if (IsSelectableWindow(window) &&
                    TryGetProcessName(window, out var processName) &&
                    _selectedProgramAlphas.TryGetValue(
                        processName,
                        out var selectedAlpha))
                {
                    desiredAlphas[window] = selectedAlpha;
                }

                return true;
            }

            // ActiveWindow changes only the foreground window. Any other mode applies _alpha to
            // every eligible window. Returning true keeps the enumeration going.
            if (_mode == WindowTransparencyMode.ActiveWindow &&
                window != foregroundWindow)
            {
                return true;
            }

            if (IsEligible(window))
            {
                desiredAlphas[window] = _alpha;
            }

            return true;
        }, 0);

        return desiredAlphas;
    }

    private bool IsFolderWindow(nint window)
    {
        if (!IsBasicWindow(window))
        {
            return false;
        }

        var className = GetWindowClass(window);
        if (className is not ("CabinetWClass" or "ExploreWClass"))
        {
            return false;
        }

        // The window class must match and the owning process must be named explorer. If the
        // process has exited, the lookup throws and the window is not counted as a folder window.
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName.Equals(
                "explorer",
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsTaskbarWindow(nint window)
    {
        if (!IsBasicWindow(window))
        {
            return false;
        }

        var className = GetWindowClass(window);
        return className is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    private static bool IsBasicWindow(nint window)
    {
        // A window must be non-null, still exist, be visible and be its own root. If
        // DwmGetWindowAttribute fails with a nonzero HRESULT, the window is treated as not
        // cloaked.
        if (window == 0 ||
            !NativeMethods.IsWindow(window) ||
            !NativeMethods.IsWindowVisible(window) ||
            NativeMethods.GetAncestor(
                window,
                GaRoot) != window)
        {
            return false;
        }

        return NativeMethods.DwmGetWindowAttribute(
                   window,
                   NativeMethods.DWMWA_CLOAKED,
                   out var cloaked,
                   sizeof(int)) != 0 ||
               cloaked == 0;
    }

    private static string GetWindowClass(nint window)
    {
        // Class names longer than 127 characters would be cut off; the names compared here are all
        // short.
        var buffer = new StringBuilder(128);
        NativeMethods.GetClassName(window, buffer, buffer.Capacity);
        return buffer.ToString();
    }

    /// <summary>
    /// Mode-wide transparency uses the same test as selected programs.
    /// </summary>
    private bool IsEligible(nint window)
    {
        return IsSelectableWindow(window);
    }

    private bool IsSelectableWindow(nint window)
    {
        if (!IsBasicWindow(window))
        {
            return false;
        }

        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        // This app's own windows are never changed.
        if (processId == 0 || processId == _ownProcessId)
        {
            return false;
        }

        // Two characters are enough to learn whether a title exists, because GetWindowText returns
        // 0 for a window with no title.
        var titleBuffer = new StringBuilder(2);
        if (NativeMethods.GetWindowText(window, titleBuffer, titleBuffer.Capacity) == 0)
        {
            return false;
        }

        var className = GetWindowClass(window);
        // Desktop and taskbar classes are excluded here. Taskbars are already handled earlier in
        // BuildDesiredAlphas.
        return className is not ("Progman" or "WorkerW" or
            "Shell_TrayWnd" or "Shell_SecondaryTrayWnd");
    }

    private static bool TryGetProcessName(nint window, out string processName)
    {
        processName = string.Empty;
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        if (processId == 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById((int)processId);
            // ProcessName has no ".exe", which matches the keys Configure builds.
            processName = process.ProcessName;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool ApplyWindow(nint window, byte alpha)
    {
        var currentStyle = NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_EXSTYLE).ToInt64();
        // The original state is recorded only on the first touch. A window that is already layered
        // but whose attributes cannot be read is left alone, since there would be nothing to
        // restore.
        if (!_originalStates.ContainsKey(window))
        {
            var hadAttributes = NativeMethods.GetLayeredWindowAttributes(
                window,
                out var colorKey,
                out var originalAlpha,
                out var flags);
            if ((currentStyle & NativeMethods.WS_EX_LAYERED) != 0 && !hadAttributes)
            {
                return false;
            }

            _originalStates[window] = new WindowState(
                currentStyle,
                hadAttributes,
                colorKey,
                originalAlpha,
                flags);
        }

        // The layered bit is added only when it is missing, and it is added again if the window
        // itself dropped it.
        if ((currentStyle & NativeMethods.WS_EX_LAYERED) == 0)
        {
            NativeMethods.SetWindowLongPtr(
                window,
                NativeMethods.GWL_EXSTYLE,
                (nint)(currentStyle | NativeMethods.WS_EX_LAYERED));
        }

        // Only LWA_ALPHA is set, so the color key of 0 is ignored.
        return NativeMethods.SetLayeredWindowAttributes(
            window,
            0,
            alpha,
            NativeMethods.LWA_ALPHA);
    }

    private void Restore(nint window)
    {
        // The applied entry is always dropped. A window that is untracked or already destroyed is
        // simply forgotten.
        _appliedAlphas.Remove(window);
        if (!_originalStates.Remove(window, out var original) ||
            !NativeMethods.IsWindow(window))
        {
            return;
        }

        NativeMethods.SetWindowLongPtr(
            window,
            NativeMethods.GWL_EXSTYLE,
            (nint)original.ExtendedStyle);
        // Layered attributes are put back only if the window was already layered and they were
        // readable. Otherwise restoring the style alone ends the layering.
        if ((original.ExtendedStyle & NativeMethods.WS_EX_LAYERED) != 0 &&
            original.HadAttributes)
        {
            NativeMethods.SetLayeredWindowAttributes(
                window,
                original.ColorKey,
                original.Alpha,
                original.Flags);
        }
    }

    private void RestoreAll()
    {
        foreach (var window in _originalStates.Keys.ToArray())
        {
            Restore(window);
        }
    }

    private void OnWindowShown(
        nint hook,
        uint eventType,
        nint window,
        int objectId,
        int childId,
        uint eventThread,
        uint eventTime)
    {
        // OBJID_WINDOW limits the event to whole windows and ignores objects inside them.
        if (_enabled && objectId == NativeMethods.OBJID_WINDOW)
        {
            WindowShown?.Invoke(window);
        }
    }

    private void OnForegroundChanged(
        nint hook,
        uint eventType,
        nint window,
        int objectId,
        int childId,
        uint eventThread,
        uint eventTime)
    {
        // Foreground changes matter only for ActiveWindow mode and for taskbar transparency.
        if (_enabled &&
            (_mode == WindowTransparencyMode.ActiveWindow || _taskbarTransparencyEnabled))
        {
            ForegroundWindowChanged?.Invoke();
        }
    }

    public void ApplyShownWindow(nint window)
    {
        if (_enabled)
        {
            // Dropping the entry makes the shown window get its alpha set again even when the
            // value is unchanged.
            _appliedAlphas.Remove(window);
            ReconcileWindows();
        }
    }

    public void ApplyForegroundWindow()
    {
        if (_enabled &&
            (_mode == WindowTransparencyMode.ActiveWindow || _taskbarTransparencyEnabled))
        {
            // This sets the taskbar alpha again on every foreground change, even when the value is
            // unchanged.
            foreach (var taskbarWindow in _appliedAlphas.Keys
                         .Where(IsTaskbarWindow)
                         .ToArray())
            {
                _appliedAlphas.Remove(taskbarWindow);
            }

            ReconcileWindows();
        }
    }

    public void Dispose()
    {
        // Windows are restored before the hooks are removed. A hook handle of 0 means
        // SetWinEventHook failed, so there is nothing to unhook.
        ResetAll();
        if (_showHook != 0)
        {
            NativeMethods.UnhookWinEvent(_showHook);
        }

        if (_foregroundHook != 0)
        {
            NativeMethods.UnhookWinEvent(_foregroundHook);
        }
    }

    /// <summary>
    /// Snapshot of a window's extended style and layered attributes, taken before the first change.
    /// </summary>
    private sealed record WindowState(
        long ExtendedStyle,
        bool HadAttributes,
        uint ColorKey,
        byte Alpha,
        uint Flags);
}
