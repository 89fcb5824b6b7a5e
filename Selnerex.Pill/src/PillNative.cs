/*
 * Declares the user32 and shcore entry points and Win32 constants the pill needs, and wraps a few
 * of them in small helpers that turn raw results into managed values. Monitors are walked with
 * EnumDisplayMonitors and a MonitorEnumProc, their rects are read with GetMonitorInfo, and the
 * window is placed with SetWindowPos. The extended-style helpers read and write GWL_EXSTYLE, and
 * the mouse helpers poll GetAsyncKeyState. No state is kept between calls.
 */
using System.Runtime.InteropServices;

namespace Selnerex.Pill;

/// <summary>
/// The Win32 calls the pill window and screen lookup make: monitors and their DPI, window position
/// and extended styles, the cursor and mouse buttons, and the message numbers the window hooks.
/// </summary>
internal static class PillNative
{
    /// <summary>
    /// EnumDisplayMonitors calls this once per monitor with its handle and rect; returning false
    /// stops the enumeration early.
    /// </summary>
    public delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    /// <summary>
    /// Sequential layout matches the Win32 RECT the native calls fill; Right and Bottom are
    /// exclusive edges, so width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;

        public readonly PillRect ToPillRect() => PillRect.FromLtrb(Left, Top, Right, Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    /// <summary>
    /// cbSize must hold the struct's marshalled size before GetMonitorInfo is called, or the call
    /// fails; CharSet.Unicode makes the 32-character device name marshal as UTF-16, matching the
    /// GetMonitorInfoW layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// With this flag MonitorFromWindow and MonitorFromPoint return the closest monitor rather than
    /// none when the window or point lies off every screen.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const uint MONITORINFOF_PRIMARY = 1;
    /// <summary>
    /// Compared against what GetAwarenessFromDpiAwarenessContext returns for the thread's context.
    /// </summary>
    public const int AWARENESS_UNAWARE = 0;
    public const int AWARENESS_SYSTEM_AWARE = 1;
    public const int MDT_EFFECTIVE_DPI = 0;

    /// <summary>
    /// The insertAfter value SetWindowPos takes to lift the window above all non-topmost windows.
    /// </summary>
    public static readonly nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_FRAMECHANGED = 0x0020;
    public const uint SWP_NOOWNERZORDER = 0x0200;

    public const int WS_EX_TOPMOST = 0x00000008;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_APPWINDOW = 0x00040000;
    public const int WS_EX_NOACTIVATE = 0x08000000;

    public const int WM_SETTINGCHANGE = 0x001A;
    public const int WM_MOUSEACTIVATE = 0x0021;
    public const int WM_DISPLAYCHANGE = 0x007E;
    public const int WM_DPICHANGED = 0x02E0;
    /// <summary>
    /// The WM_MOUSEACTIVATE reply that lets a click reach the window without activating it.
    /// </summary>
    public const int MA_NOACTIVATE = 3;
    public const int SPI_SETWORKAREA = 0x002F;

    private const int GWL_EXSTYLE = -20;
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
    private const int SM_SWAPBUTTON = 23;
    private const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02, VK_MBUTTON = 0x04, VK_XBUTTON1 = 0x05, VK_XBUTTON2 = 0x06;

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT point, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetThreadDpiAwarenessContext();

    [DllImport("user32.dll")]
    public static extern int GetAwarenessFromDpiAwarenessContext(nint context);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForSystem();

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// The 32-bit form serves 64-bit processes here too, since an extended style fits in an int.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    /// <summary>
    /// The out bool marshals as the 4-byte BOOL the query writes through pvParam; uiParam and
    /// fWinIni stay zero for a get.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    public static int GetExStyle(nint hwnd) => GetWindowLong(hwnd, GWL_EXSTYLE);

    public static void SetExStyle(nint hwnd, int style) => SetWindowLong(hwnd, GWL_EXSTYLE, style);

    /// <summary>The cursor in screen pixels, in the same coordinates as the monitor rects.</summary>
    public static PillPoint CursorPosition() =>
        GetCursorPos(out var p) ? new PillPoint(p.X, p.Y) : new PillPoint(0, 0);

    /// <summary>Whether Windows animates controls and elements; true when the setting can't be read.</summary>
    public static bool ClientAreaAnimation() =>
        !SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out var on, 0) || on;

    /// <summary>The primary button, which is the right one when the buttons are swapped.</summary>
    public static bool PrimaryButtonDown() =>
        Down(GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON);

    /// <summary>
    /// Checks the physical buttons, so swapping does not matter; the || stops at the first held
    /// button.
    /// </summary>
    public static bool AnyButtonDown() =>
        Down(VK_LBUTTON) || Down(VK_RBUTTON) || Down(VK_MBUTTON) || Down(VK_XBUTTON1) || Down(VK_XBUTTON2);

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down at this moment; the low bit,
    /// which reports a press since an earlier call, is ignored.
    /// </summary>
    private static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
}
