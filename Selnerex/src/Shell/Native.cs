/*
 * Wraps a few user32 and dwmapi calls for WPF windows: foreground window queries, the double-click
 * time, the caption-drag message constants, and Decorate, which sets two desktop window manager
 * attributes on a window's native handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Selnerex.Shell;

internal static class Native
{
    internal const int WM_NCLBUTTONDOWN = 0xA1;
    internal const int HTCAPTION = 2;

    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern nint SendMessage(nint hwnd, int msg, nint w, nint l);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetDoubleClickTime();

    internal static void Decorate(System.Windows.Window window, bool dark)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // A window that has not been shown yet has no handle, so Decorate does nothing then; the
        // return codes of both DWM calls are ignored.
        if (hwnd == 0) return;
        var round = 2;
        DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int));
        var flag = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref flag, sizeof(int));
    }
}
