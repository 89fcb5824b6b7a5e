using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Selnerex.Bridge;
using Selnerex.Platform;

namespace Selnerex.Shell;

using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

/// <summary>The tray menu as a frameless window showing the menu page, anchored above the tray icon;
/// it hides when another window takes the foreground.</summary>
public sealed class MenuPanel : Window
{
    public const double MenuWidth = 300;
    public const double MenuMinHeight = 120;
    readonly Bridge.Bridge bridge;
    /// <summary>
    /// In physical pixels. Place and Resize turn it into a screen and a position.
    /// </summary>
    Drawing.Point anchor;          // physical screen point the menu sits above
    public Func<nint, bool>? SubmenuFocus;     // true when the foreground window is the submenu
    /// <summary>
    /// Lets ClosedByFocusJustNow report, for one double-click time, that a focus loss hid the menu.
    /// </summary>
    long? closedByFocusAt;                     // ticks: when the focus loss hid us
    DispatcherTimer? focusRecheck;             // second look when the foreground is empty
    public event Action? Hidden;

    public PageView Page { get; }

    public MenuPanel(Bridge.Bridge bridge)
    {
        this.bridge = bridge;
        Title = "Selnerex";
        Width = MenuWidth;
        Height = 440;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;            // a tray menu floats above normal windows
        Background = new SolidColorBrush(WebHost.BackgroundBrushColor(bridge.DarkTheme));
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(8),
        });
        Page = new PageView("main", "menu", bridge, decorated: false);
        Content = Page;
        SourceInitialized += (_, _) => Native.Decorate(this, bridge.DarkTheme);
        // Deactivation does not hide at once. Focus may have gone to the submenu, or it may not
        // have settled yet.
        Deactivated += (_, _) => CheckFocusSoon();
    }

    public void ShowAt(Drawing.Point screenPoint)
    {
        anchor = screenPoint;
        Place();
        Show();
        Page.EnsureLoaded();
        Activate();
        // Activate is followed by a foreground request, because the menu hides once it loses the
        // foreground.
        Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        bridge.Send(Bridge.Bridge.Event("shown"), "main");
    }

    /// <summary>Checks once input has settled whether the menu still holds the focus.</summary>
    public void CheckFocusSoon()
    {
        if (!IsVisible) return;
        // Input priority runs the check after pending input, once the click that moved the focus
        // has been handled.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => CheckFocus(again: true));
    }

    void CheckFocus(bool again)
    {
        // Any pending recheck is dropped, so only one check is ever waiting.
        focusRecheck?.Stop();
        focusRecheck = null;
        if (!IsVisible) return;
        var foreground = Native.GetForegroundWindow();
        // The menu stays open while it, or the submenu as reported by SubmenuFocus, holds the
        // foreground.
        if (IsActive || foreground == new WindowInteropHelper(this).Handle
            || (SubmenuFocus?.Invoke(foreground) ?? false)) return;
        // An empty foreground is given one more look after 100 ms. On that second look, again is
        // false, so a still-empty foreground hides the menu.
        if (foreground == 0 && again)
        {
            // no foreground window yet: look once more shortly after
            focusRecheck = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
            focusRecheck.Tick += (_, _) => CheckFocus(again: false);
            focusRecheck.Start();
            return;
        }
        closedByFocusAt = Environment.TickCount64;
        HideMenu();
    }

    /// <summary>
    /// False if a focus loss never hid the menu, or once a double-click time has passed since it
    /// did.
    /// </summary>
    public bool ClosedByFocusJustNow() => closedByFocusAt is long at && Environment.TickCount64 - at <= Native.GetDoubleClickTime();

    /// <summary>Centred above the anchor, or below it when there is no room, kept inside the work area.
    /// The math is in physical pixels and converted through the window's DPI.</summary>
    void Place()
    {
        var screen = WinForms.Screen.FromPoint(anchor);
        var dpi = VisualTreeHelper.GetDpi(this);
        // Falls back to scale 1 when no DPI is reported, so the divisions below stay finite.
        var scale = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
        var area = screen.WorkingArea;
        var width = Width * scale;
        var height = Height * scale;
        // For example, at scale 1.5 the 300-wide menu is 450 px. With the anchor at X 1900 and the
        // work area's right edge at 1920, left is clamped to 1920 - 450 - 8 = 1462.
        var left = Math.Clamp(anchor.X - width / 2, area.Left + 8, area.Right - width - 8);
        var top = anchor.Y - height - 8;
        // If the menu would go above the work area, it goes below the anchor instead, but no lower
        // than the bottom margin.
        if (top < area.Top) top = Math.Min(anchor.Y + 8, area.Bottom - height - 8);
        // The Math.Max keeps the upper bound from falling below the lower one when the menu is
        // taller than the work area. Such a menu sticks to the top.
        top = Math.Clamp(top, area.Top + 8, Math.Max(area.Top + 8, area.Bottom - height - 8));
        // Both axes are converted back to device-independent units with the X scale.
        Left = left / scale;
        Top = top / scale;
    }

    /// <summary>The page reports its content height and the menu follows, capped to the screen's work
    /// area.</summary>
    public void Resize(double height)
    {
        var screen = WinForms.Screen.FromPoint(anchor);
        var dpi = VisualTreeHelper.GetDpi(this);
        var scale = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
        // The limit is in device-independent units, never below 120. For example, a 1040 px work
        // area at 1.25 gives 832 - 24 = 808.
        var limit = Math.Max(MenuMinHeight, screen.WorkingArea.Height / scale - 24);
        var clamped = Math.Min(Math.Max(Math.Ceiling(height), MenuMinHeight), limit);
        // A change under half a unit is ignored, so repeated reports of the same height do not
        // re-place the menu.
        if (Math.Abs(Height - clamped) < 0.5) return;
        Height = clamped;
        if (IsVisible) Place();    // keep the panel placed against the icon as it grows
    }

    public void HideMenu()
    {
        // Hiding twice sends "hidden" and raises Hidden only once.
        if (!IsVisible) return;
        Hide();
        bridge.Send(Bridge.Bridge.Event("hidden"), "main");
        Hidden?.Invoke();
    }

    /// <summary>Physical-pixel rect, for hit-testing clicks against the menu.</summary>
    public Rect ScreenRect()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Rect(Left * dpi.DpiScaleX, Top * dpi.DpiScaleY, ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY);
    }
}

/// <summary>The submenu flyout as its own window beside the menu: it opens next to the reported row,
/// on the right when it fits the work area and on the left otherwise. Focus stays in the menu
/// (ShowActivated false).</summary>
public sealed class SubmenuPanel : Window
{
    public const double PanelWidth = 240;
    readonly Bridge.Bridge bridge;
    (double Top, double Height) row;
    readonly MenuPanel menu;

    public PageView Page { get; }
    public string Side { get; private set; } = "right";

    public SubmenuPanel(Bridge.Bridge bridge, MenuPanel menu)
    {
        this.bridge = bridge;
        this.menu = menu;
        Width = PanelWidth;
        Height = 200;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;     // focus stays in the menu
        Background = new SolidColorBrush(WebHost.BackgroundBrushColor(bridge.DarkTheme));
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(8),
        });
        Page = new PageView("submenu", "submenu", bridge, decorated: false);
        Content = Page;
        SourceInitialized += (_, _) => Native.Decorate(this, bridge.DarkTheme);
        // The menu runs the check, and it counts a foreground submenu as still in focus.
        Deactivated += (_, _) => menu.CheckFocusSoon();
        MouseEnter += (_, _) => bridge.SubmenuPointer(true);
        // Leaving the panel clears the reported pointer position with nulls.
        MouseLeave += (_, _) => { bridge.SubmenuPointer(false); bridge.SubmenuPointerMoved(null, null); };
        MouseMove += (_, e) =>
        {
            var p = e.GetPosition(this);
            bridge.SubmenuPointerMoved(p.X, p.Y);
        };
    }

    /// <summary>Opens the panel beside a row, or hides it when open is null. Returns the side it
    /// opened on.</summary>
    public string Open(string? open, double top, double height, bool focus)
    {
        // A null open only hides the panel and returns the side it last used.
        if (open == null) { HandBack(); return Side; }
        row = (top, height);
        // The panel is placed before it is shown, so it appears at its new position.
        Place();
        if (!IsVisible) Show();
        Page.EnsureLoaded();
        if (focus) Activate();     // otherwise the menu keeps the foreground
        return Side;
    }

    public bool HoldsFocus(nint foreground) => IsVisible && (IsActive || foreground == new WindowInteropHelper(this).Handle);

    /// <summary>Hides the panel, handing focus back to the menu if the panel held it.</summary>
    void HandBack()
    {
        if (!IsVisible) return;
        // The menu is activated before the hide, so focus does not fall to another app when the
        // active panel disappears.
        if (IsActive) menu.Activate();
        Hide();
    }

    /// <summary>The page reports its content height and the panel follows; a visible panel is
    /// placed again.</summary>
    public void SetHeight(double height)
    {
        // Never shorter than 40. The reported height is rounded up.
        Height = Math.Max(40, Math.Ceiling(height));
        if (IsVisible) Place();
    }

    /// <summary>The side is chosen against the work area of the menu's screen, and the panel lands
    /// next to the row, clamped on screen.</summary>
    void Place()
    {
        // The menu's bounds and the work area are both in device-independent units, using the
        // menu's DPI.
        var menuRect = new Rect(menu.Left, menu.Top, menu.ActualWidth, menu.ActualHeight);
        var screen = WinForms.Screen.FromHandle(new WindowInteropHelper(menu).Handle);
        var dpi = VisualTreeHelper.GetDpi(menu);
        var scale = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
        var area = new Rect(screen.WorkingArea.Left / scale, screen.WorkingArea.Top / scale,
            screen.WorkingArea.Width / scale, screen.WorkingArea.Height / scale);
        var gap = 4.0;
        var rightX = menuRect.Right + gap;
        // Only the right side is tested against the work area. Otherwise the panel opens on the
        // left without a check.
        var right = rightX + Width <= area.Right;
        Side = right ? "right" : "left";
        Left = right ? rightX : menuRect.Left - Width - gap;
        // The panel's top sits 6 units above the row. For example, a row at 100 in a menu at 500
        // gives 594, clamped 4 units inside the work area.
        Top = Math.Clamp(menuRect.Top + row.Top - 6, area.Top + 4, Math.Max(area.Top + 4, area.Bottom - Height - 4));
    }

    /// <summary>Hides the panel and returns focus to the menu: true when it was open, false when
    /// nothing was open.</summary>
    public bool CloseBack()
    {
        if (!IsVisible) return false;
        // Unlike HandBack, this activates the menu even when the panel did not hold the focus.
        menu.Activate();
        Hide();
        return true;
    }
}
