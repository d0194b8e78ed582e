/*
 * Declares the Win32 constants, callback delegate types and P/Invoke signatures for user32.dll and
 * dwmapi.dll. They cover watching foreground and show events, enumerating top-level windows,
 * reading a window's class, title, owning process and cloaked state, and switching a window's
 * extended style and layered alpha.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace M_Transparent;

internal static class NativeMethods
{
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    public const uint EVENT_OBJECT_SHOW = 0x8002;
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    public const int OBJID_WINDOW = 0;
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Bit in the GWL_EXSTYLE value; a window needs it set before SetLayeredWindowAttributes with
    /// LWA_ALPHA can change its opacity.
    /// </summary>
    public const long WS_EX_LAYERED = 0x00080000;
    public const uint LWA_ALPHA = 0x00000002;
    /// <summary>
    /// Read through DwmGetWindowAttribute; a nonzero value means the desktop window manager hides
    /// the window even when IsWindowVisible reports it visible.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// The delegate passed to SetWinEventHook must stay referenced until UnhookWinEvent, because
    /// native code keeps calling it after the hook call returns.
    /// </summary>
    public delegate void WinEventDelegate(
        nint hook,
        uint eventType,
        nint window,
        int objectId,
        int childId,
        uint eventThread,
        uint eventTime);

    public delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(
        uint eventMin,
        uint eventMax,
        nint module,
        WinEventDelegate callback,
        uint processId,
        uint threadId,
        uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// maxCount is the StringBuilder capacity including the terminating null; the return is the
    /// number of characters copied, zero on failure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint window, StringBuilder className, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint window, StringBuilder text, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern IntPtr GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll")]
    public static extern bool GetLayeredWindowAttributes(
        nint window,
        out uint colorKey,
        out byte alpha,
        out uint flags);

    [DllImport("user32.dll")]
    public static extern bool SetLayeredWindowAttributes(
        nint window,
        uint colorKey,
        byte alpha,
        uint flags);

    /// <summary>
    /// Returns an HRESULT, zero on success; size is the byte size of value, 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(
        nint window,
        int attribute,
        out int value,
        int size);
}
