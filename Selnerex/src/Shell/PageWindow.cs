using System.ComponentModel;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Selnerex.Bridge;
using Selnerex.Platform;

namespace Selnerex.Shell;

using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

/// <summary>A page in its own frameless window; closing hides it.</summary>
public class PageWindow : Window
{
    protected readonly Bridge.Bridge bridge;
    /// <summary>
    /// Set only by CloseForReal. Until then, OnClosing turns every close into a hide.
    /// </summary>
    bool closingForReal;

    /// <summary>Raised when any page window becomes active.</summary>
    public static event Action? BecameActive;

    /// <summary>
    /// Raised when the window hides. Window.Closed does not fire then, because the close is
    /// cancelled.
    /// </summary>
    public event Action? Hidden;

    public PageView Page { get; }

    public PageWindow(string role, string route, Bridge.Bridge bridge, double width, double height,
        double minWidth, double minHeight, bool resizable)
    {
        this.bridge = bridge;
        Title = "Selnerex";
        Width = width;
        Height = height;
        MinWidth = minWidth;
        MinHeight = minHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        // A window that cannot resize can still minimize. The maximize call is ignored for it.
        ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.CanMinimize;
        Background = new SolidColorBrush(WebHost.BackgroundBrushColor(bridge.DarkTheme));

        /* CaptionHeight 0: the page draws its own header, and OnWindowCall moves the window. */
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = resizable ? new Thickness(6) : new Thickness(0),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(8), UseAeroCaptionButtons = false,
        });

        Page = new PageView(role, route, bridge, decorated: true);
        Content = Page;
        Page.WindowCall += OnWindowCall;

        // Decorate works on the native window, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => Native.Decorate(this, bridge.DarkTheme);
        // The border is fitted before the state is sent, so the page sees the final layout.
        StateChanged += (_, _) => { FitMaximized(); SendState(); };
        Activated += (_, _) => { SendState(); BecameActive?.Invoke(); };
        Deactivated += (_, _) => SendState();
        Page.PageLoaded += SendState;

        // If the icon cannot be built, the window keeps the default icon.
        try { Icon = AppIcon.ImageSource(); } catch (Exception) { }
    }

    /// <summary>Maximized, a frameless window hangs past the screen edges by its resize border;
    /// a border of that thickness keeps the content on screen.</summary>
    void FitMaximized() => BorderThickness = WindowState == WindowState.Maximized
        ? SystemParameters.WindowResizeBorderThickness
        : new Thickness(0);

    void SendState() => Page.SendWindowState(WindowState == WindowState.Maximized, IsActive);

    /// <summary>
    /// Tick count in milliseconds of the last header press. It is reset to 0 after a toggle, so a
    /// third press starts a new pair.
    /// </summary>
    long lastDragAt;
    Drawing.Point lastDragPoint;

    /// <summary>Calls from the page's header: minimize, maximize, close, and a press on the header
    /// handed to the window's own move loop.</summary>
    void OnWindowCall(string call)
    {
        switch (call)
        {
            case "minimize":
                WindowState = WindowState.Minimized;
                break;
            case "maximize" when ResizeMode == ResizeMode.CanResize:
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                break;
            case "close":
                Close();
                break;
            case "drag":
                // A second press within the double-click time and distance toggles maximize.
                var cursor = WinForms.Cursor.Position;
                var now = Environment.TickCount64;
                // Both the cursor and the 4-pixel tolerance are in screen pixels.
                if (ResizeMode == ResizeMode.CanResize && now - lastDragAt <= Native.GetDoubleClickTime()
                    && Math.Abs(cursor.X - lastDragPoint.X) <= 4 && Math.Abs(cursor.Y - lastDragPoint.Y) <= 4)
                {
                    lastDragAt = 0;
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                    return;
                }
                lastDragAt = now;
                lastDragPoint = cursor;
                var handle = new WindowInteropHelper(this).Handle;
                // Capture is released first. The caption press then makes Windows run its own move
                // loop, as if the title bar had been pressed.
                Native.ReleaseCapture();
                Native.SendMessage(handle, Native.WM_NCLBUTTONDOWN, Native.HTCAPTION, 0);
                break;
        }
    }

    public void ShowAndFocus(bool takeFocus = true)
    {
        // Show alone would leave a minimized window minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Page.EnsureLoaded();
        if (takeFocus)
        {
            // the Topmost toggle brings the window in front of other apps' windows
            Activate(); Topmost = true; Topmost = false; Focus();
        }
        // "shown" is sent on every call, even when the window was already visible.
        bridge.Send(Bridge.Bridge.Event("shown"), Page.Role);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!closingForReal)
        {
            e.Cancel = true;            // closing hides: the page stays attached
            Hide();
            bridge.Send(Bridge.Bridge.Event("hidden"), Page.Role);
            Hidden?.Invoke();
        }
        // The base runs in both cases and sees Cancel set when closing only hides.
        base.OnClosing(e);
    }

    /// <summary>Detaches the page from the bridge and closes the window for good.</summary>
    public void CloseForReal()
    {
        // Must be set before Close, or OnClosing would cancel the close and hide the window
        // instead.
        closingForReal = true;
        bridge.Detach(Page.Role);
        Close();
    }
}

/// <summary>Main window: the app's "window" page.</summary>
public sealed class MainWindow : PageWindow
{
    public MainWindow(Bridge.Bridge bridge)
        : base("window", "window", bridge, 1080, 720, 860, 600, resizable: true) { }

    /// <summary>Opens a section of the main page, optionally focusing an element in it: a visible window
    /// is told by message, a hidden one navigates.</summary>
    public void Open(string? section, string? focus = null, bool takeFocus = true)
    {
        // A visible page gets a message, so it keeps its state. A hidden one is navigated to a
        // route.
        if (IsVisible && section != null)
        {
            var e = Bridge.Bridge.Event("openSection", ("section", section));
            if (focus != null) e["focus"] = focus;
            bridge.Send(e, "window");
        }
        else if (section != null)
        {
            // For example, section "audio" with focus "mic" gives window?section=audio&focus=mic.
            var route = focus != null ? $"window?section={section}&focus={focus}" : $"window?section={section}";
            // The same route is not loaded again.
            if (Page.Route != route) Page.Navigate(route);
        }
        // Runs even when section is null, which just brings the window up.
        ShowAndFocus(takeFocus);
    }

    /// <summary>Opens a settings page on the main window: a visible window is told by message, a hidden
    /// one navigates.</summary>
    public void OpenSettingsPage(string page)
    {
        if (IsVisible) bridge.Send(Bridge.Bridge.Event("openSettingsPage", ("page", page)), "window");
        else Page.Navigate($"window?page={page}");
        ShowAndFocus();
    }

    public void ShowHelpSheet(string sheet)
    {
        // The window is shown before the message is sent to its page.
        ShowAndFocus();
        bridge.Send(Bridge.Bridge.Event("openHelpSheet", ("sheet", sheet)), "window");
    }
}

/// <summary>Onboarding window.</summary>
public sealed class OnboardingWindow : PageWindow
{
    public OnboardingWindow(Bridge.Bridge bridge)
        : base("onboarding", "onboarding", bridge, 880, 620, 760, 560, resizable: true) { }

    /// <summary>Shows onboarding, at the given step when one is passed.</summary>
    public void ShowAtStep(int? step)
    {
        // A null step keeps the current route.
        if (step != null) Page.Navigate($"onboarding?step={step}");
        ShowAndFocus();
    }
}
