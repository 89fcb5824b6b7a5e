/*
 * Drives PillPresenter through FakePillWindow, a window driver whose actions take effect at once
 * and whose timers wait on a clock the test moves by hand. The presenter sets the driver's Mouse
 * handler, schedules delayed work with After and animates the shared Scene. Advance fires the due
 * timers and then steps that scene until it rests, so a test can show states, send mouse events
 * and check frames step by step. The tests follow the pill through listening, inserted and hidden,
 * and through hover, click, menu and a drag to another spot.
 */
using Selnerex.Pill;

namespace Selnerex.Tests.Pill;

/// <summary>The window as the presenter sees it, with a clock the test moves by hand.</summary>
sealed class FakePillWindow : IPillWindowDriver
{
    /// <summary>
    /// Each timer stores the absolute clock time at which it falls due, so After adds its delay to
    /// the current time.
    /// </summary>
    sealed record Timer(double At, Action Work);
    readonly List<Timer> timers = [];
    double now;

    /// <summary>
    /// A single 1920 by 1080 screen whose second rectangle is 40 pixels shorter. Every expected
    /// frame in the tests is computed against it with PillGeometry.
    /// </summary>
    public static readonly PillScreen Main = new("main", new PillRect(0, 0, 1920, 1080), new PillRect(0, 0, 1920, 1040), 1);
    public IReadOnlyList<PillMenuItem>? Menu { get; private set; }
    public Action<PillMenuAction>? Pick { get; private set; }
    public List<(string Text, bool High)> Announced { get; } = [];
    public bool IgnoresMouse { get; private set; } = true;

    public bool CheckAccess() => true;
    /// <summary>
    /// Post and SetFrame run their work immediately, so the presenter's updates have landed before
    /// the call returns.
    /// </summary>
    public void Post(Action work) => work();
    public IReadOnlyList<PillScreen> Screens { get; } = [Main];
    public PillPoint Pointer { get; set; } = new(200, 600);
    public bool ReduceMotion => false;
    public bool LeftButtonDown { get; set; }
    public bool IsVisible { get; private set; }
    public Action? ScreensChanged { get; set; }
    public Func<PillMouseEvent, bool>? Mouse { get; set; }
    public PillScene Scene { get; } = new();
    public void SetFrame(PillRect frame, PillScreen screen, Action update) => update();
    public void OrderFront() => IsVisible = true;
    public void OrderOut() => IsVisible = false;
    public void SetIgnoresMouse(bool ignores) => IgnoresMouse = ignores;
    public void Announce(string text, bool highPriority) => Announced.Add((text, highPriority));
    public void After(double delay, Action work) => timers.Add(new(now + delay, work));
    /// <summary>
    /// The menu is only recorded here. A test chooses an entry by calling Pick itself, and
    /// IsMenuOpen stays true until CloseMenu clears Menu.
    /// </summary>
    public void PopUpMenu(IReadOnlyList<PillMenuItem> items, PillPoint at, Action<PillMenuAction> pick) => (Menu, Pick) = (items, pick);
    public bool IsMenuOpen => Menu is not null;
    public void CloseMenu() => Menu = null;
    public IPillTextMeasurer Measurer { get; } = new FixedMeasurer();

    /// <summary>Runs the timers that fall due, in order, and steps the scene to rest.</summary>
    public void Advance(double seconds)
    {
        // Due timers run earliest first, and the clock is set to each timer's time before it runs.
        // A timer that schedules another one inside the window therefore also fires in this call.
        // Afterwards, up to 300 frames at 60 per second (five seconds) step the scene until it
        // stops.
        var end = now + seconds;
        while (timers.Where(t => t.At <= end).MinBy(t => t.At) is { } next)
        {
            timers.Remove(next);
            now = next.At;
            next.Work();
        }
        now = end;
        for (var i = 0; i < 300 && Scene.Step(1 / 60.0); i++) { }
    }

    /// <summary>The pointer moves to a point, as the window's poll reports it.</summary>
    public bool Send(PillMouseEvent e, PillPoint at)
    {
        // The pointer position and button state are set before the handler runs, so they match the
        // event when the presenter reads them. Down and Dragged count as the left button being
        // held.
        Pointer = at;
        LeftButtonDown = e is PillMouseEvent.Down or PillMouseEvent.Dragged;
        return Mouse!(e);
    }
}

[TestClass]
public class PillPresenterTests
{
    /// <summary>
    /// Returns the centre of the frame a stage has at a given spot on the main screen, which is
    /// where the tests aim their pointer events.
    /// </summary>
    static PillPoint Centre(PillStage stage, PillSpot spot) => PillGeometry.Target(stage, spot, FakePillWindow.Main).Frame.Center;

    [TestMethod]
    public void ShowsListeningThenInsertedThenHides()
    {
        var window = new FakePillWindow();
        using var pill = new PillPresenter(window, "en");
        pill.Show(new PillState.Listening("hello", 0.5f));
        Assert.IsTrue(window.IsVisible);
        // One second of fake time lets the show timeline and its springs finish before the frame
        // is compared.
        window.Advance(1);
        var listening = PillGeometry.Target(PillStage.Pill(PillLayout.ListeningWidth), PillSpot.TopCenter, FakePillWindow.Main).Frame;
        Assert.AreEqual(listening, window.Scene.Frame);
        Assert.AreEqual(1, window.Scene.Opacity.Value);
        Assert.AreEqual("listening", window.Scene.Spec!.Key);

        pill.Show(new PillState.Inserted("Notepad"));
        window.Advance(1);
        var inserted = window.Scene.Spec!;
        Assert.AreEqual("inserted", inserted.Key);
        Assert.AreEqual(inserted.Width, window.Scene.Frame.Width);
        // Only the inserted layer is left, and the insertion was announced once, at high priority.
        Assert.AreEqual(1, window.Scene.Layers.Count, "the listening layer has faded out");
        CollectionAssert.AreEqual(new[] { ("Inserted in Notepad", true) }, window.Announced);

        pill.Hide();
        window.Advance(1);
        Assert.IsFalse(window.IsVisible);
        Assert.AreEqual(0, window.Scene.Opacity.Value);
        Assert.AreEqual(0, window.Scene.Layers.Count);
    }

    /// <summary>
    /// Builds a presenter that shows the idle bar with dragging enabled, then hovers it. The caller
    /// owns the presenter and disposes it at the end of the test.
    /// </summary>
    static (FakePillWindow, PillPresenter) Hovered()
    {
        var window = new FakePillWindow();
        var pill = new PillPresenter(window, "en") { ShowsIdleBar = true, IsDragEnabled = true };
        window.Advance(1);
        Assert.AreEqual(PillGeometry.Target(PillStage.Bar, PillSpot.TopCenter, FakePillWindow.Main).Frame, window.Scene.Frame);
        // Resting on the bar for the dwell grows it into the hover, with the microphone and the bubble.
        window.Send(new PillMouseEvent.Moved(), Centre(PillStage.Bar, PillSpot.TopCenter));
        // Moving onto the bar makes the window start taking the mouse before the dwell has run
        // out.
        Assert.IsFalse(window.IgnoresMouse);
        // Half a second of fake time covers the dwell and the growth into the hover frame.
        window.Advance(0.5);
        Assert.AreEqual(PillGeometry.Target(PillStage.Hover, PillSpot.TopCenter, FakePillWindow.Main).Frame, window.Scene.Frame);
        Assert.IsInstanceOfType<PillLayerKind.Mic>(window.Scene.Layers.Single().Kind);
        Assert.IsTrue(window.Scene.BubbleVisible);
        return (window, pill);
    }

    [TestMethod]
    public void HoveredBarClicksAndOpensTheMenu()
    {
        var (window, pill) = Hovered();
        var clicks = 0;
        PillMenuAction? chosen = null;
        pill.OnClick = () => clicks++;
        pill.OnMenu = a => chosen = a;
        pill.MicrophoneMenu = new PillMicrophoneMenu([new PillMicrophone("usb", "USB Mic")], "gone");
        var mic = Centre(PillStage.Hover, PillSpot.TopCenter);
        // A down followed by an up on the microphone makes one click, and the pill claims both
        // events.
        Assert.IsTrue(window.Send(new PillMouseEvent.Down(mic), mic));
        Assert.IsTrue(window.Send(new PillMouseEvent.Up(mic), mic));
        Assert.AreEqual(1, clicks);

        Assert.IsTrue(window.Send(new PillMouseEvent.RightClick(mic), mic));
        var microphones = window.Menu!.Single(i => i.HasChildren).Children!;
        // A remembered microphone that is gone leaves Automatic checked.
        Assert.IsTrue(microphones[0].Checked && !microphones[1].Checked);
        // Picking the first submenu entry, Automatic, reports a Microphone action with a null id.
        window.Pick!(microphones[0].Action!);
        Assert.AreEqual(new PillMenuAction.Microphone(null), chosen);
        // A right click beside the pill is not the pill's.
        Assert.IsFalse(window.Send(new PillMouseEvent.RightClick(new(100, 500)), new(100, 500)));
        pill.Dispose();
    }

    [TestMethod]
    public void DraggedBarSettlesOnTheNearestSpot()
    {
        var (window, pill) = Hovered();
        var changes = new List<bool>();
        var spots = new List<PillSpot>();
        pill.OnDragChanged = changes.Add;
        pill.OnSpotChanged = spots.Add;
        var start = Centre(PillStage.Hover, PillSpot.TopCenter);
        window.Send(new PillMouseEvent.Down(start), start);
        // Moving 10 pixels with the button held starts a drag, and eight ghosts appear.
        window.Send(new PillMouseEvent.Dragged(new(start.X + 10, start.Y)), new(start.X + 10, start.Y));
        Assert.IsTrue(pill.IsDragging);
        Assert.AreEqual(8, window.Scene.Ghosts.Count);
        var target = Centre(PillStage.Hover, PillSpot.BottomRight);
        window.Send(new PillMouseEvent.Dragged(target), target);
        // While dragging, Hot follows the spot under the pointer.
        Assert.AreEqual(PillSpot.BottomRight, window.Scene.Hot);
        window.Send(new PillMouseEvent.Up(target), target);
        window.Advance(1);

        // OnDragChanged fired once when the drag started and once when it ended. OnSpotChanged
        // fired once, with the new spot.
        CollectionAssert.AreEqual(new[] { true, false }, changes);
        CollectionAssert.AreEqual(new[] { PillSpot.BottomRight }, spots);
        Assert.AreEqual(PillSpot.BottomRight, pill.Spot);
        Assert.AreEqual(PillGeometry.Target(PillStage.Hover, PillSpot.BottomRight, FakePillWindow.Main).Frame, window.Scene.Frame);
        // The window box moves to the new spot's home box, and the ghosts are cleared.
        Assert.AreEqual(PillGeometry.HomeBox(PillSpot.BottomRight, FakePillWindow.Main), window.Scene.Window);
        Assert.AreEqual(0, window.Scene.Ghosts.Count);
        pill.Dispose();
    }
}
