using System.Runtime.InteropServices;

namespace Selnerex.Pill;

public static class PillScreens
{
    public static IReadOnlyList<PillScreen> All()
    {
        var list = new List<(PillScreen Screen, bool Primary)>();
        try
        {
            var cb = new PillNative.MonitorEnumProc((nint mon, nint _, ref PillNative.RECT _, nint _) =>
            {
                var m = Describe(mon);
                if (m.HasValue) list.Add(m.Value);
                // Returning true continues the enumeration to the next monitor.
                return true;
            });
            PillNative.EnumDisplayMonitors(nint.Zero, nint.Zero, cb, nint.Zero);
            // The native side holds only a function pointer, so the delegate must stay reachable
            // until enumeration ends.
            GC.KeepAlive(cb);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without the Win32 entry points, report no screens instead of
            // crashing the caller.
            return Array.Empty<PillScreen>();
        }
        // The primary screen comes first; the sort is stable, so the rest keep enumeration order.
        return list.OrderByDescending(x => x.Primary).Select(x => x.Screen).ToArray();
    }

    /// The physical work area (below the taskbar) of the monitor under `hwnd`.
    /// Null for a zero or stale handle.
    public static PillRect? WorkAreaForWindow(nint hwnd)
    {
        if (hwnd == nint.Zero) return null;
        try
        {
            // Used only as a validity check, so a destroyed handle yields null instead of the
            // nearest monitor.
            if (!PillNative.GetWindowRect(hwnd, out _)) return null;
            nint mon = PillNative.MonitorFromWindow(hwnd, PillNative.MONITOR_DEFAULTTONEAREST);
            return mon == nint.Zero ? null : Describe(mon)?.Screen.PhysicalWorkArea;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return null; }
    }

    /// The physical work area of the monitor nearest a physical point.
    /// Null off the Win32 desktop.
    public static PillRect? WorkAreaAt(PillPoint physicalPoint)
    {
        try
        {
            // The casts truncate toward zero, so fractional physical coordinates lose their
            // fraction.
            nint mon = PillNative.MonitorFromPoint(
                new PillNative.POINT { X = (int)physicalPoint.X, Y = (int)physicalPoint.Y },
                PillNative.MONITOR_DEFAULTTONEAREST);
            return mon == nint.Zero ? null : Describe(mon)?.Screen.PhysicalWorkArea;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return null; }
    }

    private static (PillScreen Screen, bool Primary)? Describe(nint monitor)
    {
        // cbSize must equal the marshalled struct size, or GetMonitorInfo fails.
        var mi = new PillNative.MONITORINFOEX { cbSize = Marshal.SizeOf<PillNative.MONITORINFOEX>(), szDevice = "" };
        // A monitor that can't be described is left out of All.
        if (!PillNative.GetMonitorInfo(monitor, ref mi)) return null;

        double scale = ScaleOf(monitor);
        return (new PillScreen(mi.szDevice ?? "", mi.rcMonitor.ToPillRect(),
                mi.rcWork.ToPillRect(), scale),
            (mi.dwFlags & PillNative.MONITORINFOF_PRIMARY) != 0);
    }

    /// Scale factor of a monitor for this thread's DPI awareness: 1 when
    /// unaware, the system DPI when system-aware, else the monitor's
    /// effective DPI.
    internal static double ScaleOf(nint monitor)
    {
        // Kept when the awareness entry points are missing.
        int awareness = 2;
        try { awareness = PillNative.GetAwarenessFromDpiAwarenessContext(PillNative.GetThreadDpiAwarenessContext()); }
        catch (EntryPointNotFoundException) { }
        try
        {
            switch (awareness)
            {
                case PillNative.AWARENESS_UNAWARE:
                    return 1.0;
                case PillNative.AWARENESS_SYSTEM_AWARE:
                    // Max guards against a zero DPI giving scale 0. At 144 DPI the scale is 1.5.
                    return Math.Max(1u, PillNative.GetDpiForSystem()) / 96.0;
                default:
                    // 96 DPI is scale 1, so 120 DPI gives 1.25. Only the X DPI is used, and a
                    // failed call or zero DPI gives 1.0.
                    return PillNative.GetDpiForMonitor(monitor,
                            PillNative.MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 && dpiX > 0
                        ? dpiX / 96.0 : 1.0;
            }
        }
        // Without the Win32 entry points, fall back to scale 1.0.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return 1.0; }
    }
}
