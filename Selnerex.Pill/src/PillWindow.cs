/*
 * Hosts the pill scene in a borderless, transparent, topmost WPF window and implements
 * IPillWindowDriver over WPF and Win32 calls. Extended styles make the window non-activating and
 * click-through until SetIgnoresMouse(false) is called. Pointer input arrives two ways: a polling
 * timer reports Moved whenever cursor or primary button changes, and WPF button events on the view
 * report Down, Dragged, Up and RightClick through the Mouse callback. Frames are converted to
 * physical pixels and applied with SetWindowPos. Display, work-area and DPI messages invalidate
 * the cached screen list and post a single ScreensChanged. Dispose stops the timer, closes any
 * menu and the window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Selnerex.Pill;

internal sealed class PillWindow : Window, IPillWindowDriver, IDisposable
{
    private readonly PillSceneView view;
    /// <summary>
    /// Runs only between OrderFront and OrderOut or Dispose, alternating between 100 ms idle and 16
    /// ms active intervals.
    /// </summary>
    private readonly DispatcherTimer poll;
    private IntPtr hwnd;
    private HwndSource? source;
    private bool shown;
    /// <summary>
    /// True only during this window's own ReleaseMouseCapture, so OnLostCapture does not report
    /// that release as a Moved.
    /// </summary>
    private bool releasing;
    /// <summary>
    /// Set while ApplyFrame moves the window, so the WM_DPICHANGED its own move causes does not
    /// schedule a screen refresh.
    /// </summary>
    private bool movingWindow;
    /// <summary>
    /// Coalesces several display messages into one posted ScreensChanged callback.
    /// </summary>
    private bool screensPending;
    private IReadOnlyList<PillScreen>? screens;
    private DateTime screensRead;
    /// <summary>
    /// Cached until a WM_SETTINGCHANGE clears it.
    /// </summary>
    private bool? reduceMotion;
    private PillMenuPopup? menu;
    /// <summary>
    /// Previous poll's button states, kept for edge detection.
    /// </summary>
    private bool lastButton;
    private bool lastAnyButton;
    /// <summary>
    /// Starts true to match the WS_EX_TRANSPARENT that Initialise sets.
    /// </summary>
    private bool ignoresMouse = true;
    /// <summary>
    /// No real cursor position equals these coordinates, so the next Poll always reports Moved.
    /// </summary>
    private PillPoint lastPointer = new(double.NaN, double.NaN);
    /// <summary>
    /// Last frame applied, in physical pixels; cleared after a screen change so the next SetFrame
    /// applies it again.
    /// </summary>
    private PillRect? physicalFrame;
    private PillScreen? frameScreen;
    private bool disposed;

    public PillWindow()
    {
        Scene = new PillScene();
        view = new PillSceneView { Scene = Scene };
        Title = "Selnerex";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Manual;
        Focusable = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = 0;
        Top = 0;
        // The real position and size are applied later through SetWindowPos in ApplyFrame.
        Width = 1;
        Height = 1;
        // ClearType drawn over the arbitrary translucent backdrop produces coloured fringes.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
        RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);
        Content = view;
        view.MouseLeftButtonDown += OnLeftDown;
        view.MouseMove += OnMove;
        view.MouseLeftButtonUp += OnLeftUp;
        view.LostMouseCapture += OnLostCapture;
        // Right presses are swallowed; only the release is reported, as RightClick.
        view.MouseRightButtonDown += (_, e) => e.Handled = true;
        view.MouseRightButtonUp += OnRightUp;
        poll = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        poll.Tick += (_, _) => Poll();
        // Subscribed before EnsureHandle, which creates the handle and raises SourceInitialized,
        // so the native styles are set before the window is first shown.
        SourceInitialized += (_, _) => Initialise();
        hwnd = new WindowInteropHelper(this).EnsureHandle();
    }

    public PillScene Scene { get; }
    public IPillTextMeasurer Measurer => PillFonts.Measurer;
    public Action? ScreensChanged { get; set; }
    public Func<PillMouseEvent, bool>? Mouse { get; set; }
    bool IPillWindowDriver.IsVisible => shown;
    public bool IsMenuOpen => menu?.IsOpen ?? false;

    public void Post(Action work) => Dispatcher.BeginInvoke(DispatcherPriority.Normal, work);

    public IReadOnlyList<PillScreen> Screens
    {
        get
        {
            // The list is reread at most every 2 seconds unless a display message clears it; an
            // empty result becomes the single fallback screen, so callers never see an empty list.
            if (screens == null || (DateTime.UtcNow - screensRead).TotalSeconds > 2)
            {
                var live = PillScreens.All();
                screens = live.Count > 0 ? live : [PillScreen.Fallback];
                screensRead = DateTime.UtcNow;
            }
            return screens;
        }
    }

    public PillPoint Pointer => PillNative.CursorPosition();

    /// <summary>
    /// Reduce motion is reported when client-area animation is off.
    /// </summary>
    public bool ReduceMotion => reduceMotion ??= !PillNative.ClientAreaAnimation();

    public bool LeftButtonDown => PillNative.PrimaryButtonDown();

    public void SetFrame(PillRect frame, PillScreen screen, Action update)
    {
        // Re-layout first so the height the window must enclose is already known.
        update();
        view.RenderNow();
        var physical = screen.ToPhysical(frame);
        // Same physical frame and scale with matching DPI: only the relayout and render above
        // happen, and no native move is made.
        if (physicalFrame == physical && frameScreen?.Scale == screen.Scale && DpiMatches(screen))
        {
            return;
        }
        physicalFrame = physical;
        frameScreen = screen;
        ApplyFrame();
    }

    private void ApplyFrame()
    {
        // Nothing happens until both a handle and a frame exist; OrderFront calls this again once
        // the window is shown.
        if (hwnd == IntPtr.Zero || physicalFrame is not PillRect physical || frameScreen is not { } screen)
        {
            return;
        }
        movingWindow = true;
        try
        {
            if (!DpiMatches(screen))
            {
                // Move first, keeping the size, so the window takes the new monitor's DPI before it is sized.
                PillNative.SetWindowPos(hwnd, PillNative.HWND_TOPMOST, (int)physical.X, (int)physical.Y, 0, 0, PillNative.SWP_NOSIZE | PillNative.SWP_NOACTIVATE | PillNative.SWP_NOOWNERZORDER);
            }
            // The int casts truncate, so a physical X of 100.7 becomes 100.
            PillNative.SetWindowPos(hwnd, PillNative.HWND_TOPMOST, (int)physical.X, (int)physical.Y, (int)physical.Width, (int)physical.Height, PillNative.SWP_NOACTIVATE | PillNative.SWP_NOOWNERZORDER);
        }
        finally
        {
            movingWindow = false;
        }
    }

    public void OrderFront()
    {
        if (disposed)
        {
            return;
        }
        if (!shown)
        {
            shown = true;
            // The stored frame is reapplied and the view rendered right after Show.
            Show();
            ApplyFrame();
            view.RenderNow();
        }
        else if (hwnd != IntPtr.Zero)
        {
            // Already shown: only the topmost z-order is reasserted, without moving, sizing or
            // activating.
            PillNative.SetWindowPos(hwnd, PillNative.HWND_TOPMOST, 0, 0, 0, 0, PillNative.SWP_NOSIZE | PillNative.SWP_NOMOVE | PillNative.SWP_NOACTIVATE | PillNative.SWP_NOOWNERZORDER);
        }
        // Resetting the pointer makes the first poll report Moved; polling starts at frame rate.
        lastPointer = new PillPoint(double.NaN, double.NaN);
        poll.Interval = TimeSpan.FromMilliseconds(16);
        poll.Start();
    }

    public void OrderOut()
    {
        CloseMenu();
        if (shown)
        {
            shown = false;
            Hide();
        }
        // With polling stopped, no Moved events are produced while hidden.
        poll.Stop();
    }

    public void SetIgnoresMouse(bool ignores)
    {
        if (ignores == ignoresMouse || hwnd == IntPtr.Zero)
        {
            return;
        }
        ignoresMouse = ignores;
        var style = PillNative.GetExStyle(hwnd);
        // WS_EX_TRANSPARENT is added to pass clicks through and removed to receive them.
        PillNative.SetExStyle(hwnd, ignores ? style | PillNative.WS_EX_TRANSPARENT : style & ~PillNative.WS_EX_TRANSPARENT);
    }

    public void Announce(string text, bool highPriority)
    {
        try
        {
            AutomationProperties.SetName(view, text);
            var peer = UIElementAutomationPeer.FromElement(view) ?? UIElementAutomationPeer.CreatePeerForElement(view);
            // High priority maps to ImportantMostRecent, otherwise MostRecent.
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted,
                highPriority ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.MostRecent,
                text,
                "SelnerexPill");
        }
        catch (Exception)
        {
            // The window may not yet carry a UIA provider; dropping one announcement is preferable
            // to a fault.
        }
    }

    public void After(double delay, Action work)
    {
        // One-shot timer; a delay of zero or less is raised to 1 ms, and work is skipped if the
        // window has been disposed by the time it fires.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromSeconds(Math.Max(0.001, delay)) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!disposed)
            {
                work();
            }
        };
        timer.Start();
    }

    public void PopUpMenu(IReadOnlyList<PillMenuItem> items, PillPoint at, Action<PillMenuAction> pick)
    {
        CloseMenu();
        PillMenuPopup? opened = null;
        opened = new PillMenuPopup(items, view, pick, () =>
        {
            // The dismissal reason is unknown here (mouse-down over another control closes the
            // popup before that control's own handler runs); ask for the pointer's current state.
            if (ReferenceEquals(menu, opened))
            {
                menu = null;
            }
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => Mouse?.Invoke(new PillMouseEvent.Moved()));
        });
        menu = opened;
        // Records the press that opened the menu so Poll does not read it as a fresh press outside
        // the menu.
        lastAnyButton = PillNative.AnyButtonDown();
        opened.Open();
        poll.Interval = TimeSpan.FromMilliseconds(16);
    }

    public void CloseMenu()
    {
        var opened = menu;
        // The field is cleared before Close, so the popup's close callback finds a different menu
        // and leaves the field alone.
        menu = null;
        opened?.Close();
    }

    private void Initialise()
    {
        hwnd = new WindowInteropHelper(this).Handle;
        source = HwndSource.FromHwnd(hwnd);
        source?.AddHook(Hook);
        var style = PillNative.GetExStyle(hwnd);
        // WS_EX_TOOLWINDOW: never on the taskbar or alt-tab.
        // WS_EX_NOACTIVATE: clicking the pill never takes the keyboard from the app below.
        // WS_EX_TRANSPARENT: clicks pass through until the pill asks for the mouse.
        style |= PillNative.WS_EX_NOACTIVATE | PillNative.WS_EX_TOOLWINDOW | PillNative.WS_EX_TRANSPARENT | PillNative.WS_EX_TOPMOST;
        // Removing WS_EX_APPWINDOW keeps the taskbar from showing it despite other styles.
        style &= ~PillNative.WS_EX_APPWINDOW;
        PillNative.SetExStyle(hwnd, style);
        // SWP_FRAMECHANGED applies the new extended styles.
        PillNative.SetWindowPos(hwnd, PillNative.HWND_TOPMOST, 0, 0, 0, 0, PillNative.SWP_NOSIZE | PillNative.SWP_NOMOVE | PillNative.SWP_NOACTIVATE | PillNative.SWP_FRAMECHANGED);
    }

    private IntPtr Hook(IntPtr window, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case PillNative.WM_MOUSEACTIVATE:
                handled = true;
                // Declines activation on click so keyboard focus stays with the underlying app.
                return new IntPtr(PillNative.MA_NOACTIVATE);
            case PillNative.WM_DISPLAYCHANGE:
                ScheduleScreensChanged();
                break;
            case PillNative.WM_SETTINGCHANGE:
                // Any setting change clears the motion preference; only a work-area change
                // refreshes screens.
                reduceMotion = null;
                if (wParam.ToInt64() == PillNative.SPI_SETWORKAREA)
                {
                    ScheduleScreensChanged();
                }
                break;
            case PillNative.WM_DPICHANGED:
                if (!movingWindow)
                {
                    ScheduleScreensChanged();
                }
                break;
        }
        return IntPtr.Zero;
    }

    private bool DpiMatches(PillScreen screen)
    {
        try
        {
            var dpi = VisualTreeHelper.GetDpi(view);
            // For example, a 144 DPI window has DpiScaleX 1.5 and matches a screen with Scale 1.5.
            return Math.Abs(dpi.DpiScaleX - screen.Scale) < 0.01;
        }
        catch (Exception)
        {
            // No presentation source yet; the window adopts the monitor's DPI when it exists.
            return true;
        }
    }

    private void ScheduleScreensChanged()
    {
        // Cleared at once so a Screens read before the posted callback already rereads.
        screens = null;
        if (screensPending)
        {
            return;
        }
        screensPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            screensPending = false;
            screens = null;
            // Forces the next SetFrame to apply even an unchanged frame on the new layout.
            physicalFrame = null;
            if (!disposed)
            {
                ScreensChanged?.Invoke();
            }
        });
    }

    private void Poll()
    {
        if (disposed)
        {
            return;
        }
        var pointer = PillNative.CursorPosition();
        var button = PillNative.PrimaryButtonDown();
        var anyButton = PillNative.AnyButtonDown();
        var opened = menu;
        // A button newly pressed while the menu is open and the pointer outside it closes the
        // menu.
        if (opened is { IsOpen: true } && anyButton && !lastAnyButton && !opened.Contains(pointer))
        {
            CloseMenu();
        }
        lastAnyButton = anyButton;
        if (pointer != lastPointer || button != lastButton)
        {
            lastPointer = pointer;
            lastButton = button;
            Mouse?.Invoke(new PillMouseEvent.Moved());
        }
        // The 100 ms cadence lags fast approaches; poll at frame rate while anything the cursor
        // could reach is up, then return to idle.
        var near = physicalFrame is PillRect frame && frame.Inflate(160 * (frameScreen?.Scale ?? 1), 160 * (frameScreen?.Scale ?? 1)).Contains(pointer);
        var wanted = TimeSpan.FromMilliseconds(button || IsMenuOpen || view.IsMouseCaptured || near ? 16 : 100);
        if (poll.Interval != wanted)
        {
            poll.Interval = wanted;
        }
    }

    private void OnLeftDown(object sender, MouseButtonEventArgs e)
    {
        // Only a claimed press is marked handled and captures the mouse, so later moves arrive as
        // Dragged.
        if (Mouse?.Invoke(new PillMouseEvent.Down(PillNative.CursorPosition())) == true)
        {
            e.Handled = true;
            view.CaptureMouse();
            poll.Interval = TimeSpan.FromMilliseconds(16);
        }
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!view.IsMouseCaptured)
        {
            return;
        }
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            Mouse?.Invoke(new PillMouseEvent.Dragged(PillNative.CursorPosition()));
        }
    }

    private void OnLeftUp(object sender, MouseButtonEventArgs e)
    {
        // Up is always reported, even when no press was claimed.
        var handled = Mouse?.Invoke(new PillMouseEvent.Up(PillNative.CursorPosition())) == true;
        if (view.IsMouseCaptured)
        {
            releasing = true;
            try
            {
                view.ReleaseMouseCapture();
            }
            finally
            {
                releasing = false;
            }
        }
        if (handled)
        {
            e.Handled = true;
        }
    }

    private void OnLostCapture(object sender, MouseEventArgs e)
    {
        if (!releasing)
        {
            // Capture lost for any other reason prompts the consumer to reread the pointer state.
            Mouse?.Invoke(new PillMouseEvent.Moved());
        }
    }

    private void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        if (Mouse?.Invoke(new PillMouseEvent.RightClick(PillNative.CursorPosition())) == true)
        {
            e.Handled = true;
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Set first so pending After and ScreensChanged callbacks see it and skip their work.
        disposed = true;
        poll.Stop();
        CloseMenu();
        source?.RemoveHook(Hook);
        view.Scene = null;
        Close();
    }

    /// <summary>
    /// True only on the thread that owns this window; otherwise work goes through Post.
    /// </summary>
    bool IPillWindowDriver.CheckAccess() => CheckAccess();
}
