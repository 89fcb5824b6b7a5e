using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Pill;

/// <summary>The floating capture UI: a small mark pinned to a screen spot that grows
/// into a pill while a state is shown. Hovering the resting mark reveals a microphone
/// and a bubble naming the hold-to-talk hotkey, and the mark can be dragged to another spot.
///
/// The presenter is platform-neutral and testable: it talks to the screen through an
/// injected <see cref="IPillWindowDriver"/>. The default driver is backend-specific.</summary>
public sealed class PillPresenter : IPillPresenter, IDisposable
{
    private readonly IPillWindowDriver driver;
    private readonly PillScene scene;

    private PillState state = new PillState.Hidden();
    private PillText text;
    private string language;
    private string? holdKeyLabel;
    private string? microphoneName;
    private bool showsIdleBar;
    private bool isDragEnabled;

    private PillSpot spot = PillSpot.TopCenter;
    private PillScreen? screen;
    private bool overlay;
    private PillSpec? spec;
    private PillMicrophoneMenu microphoneMenu = PillMicrophoneMenu.Empty;

    // Stage state: where the pill is in its lifecycle.
    private PillStage stage = PillStage.None;
    private bool hovering;
    private bool snapping;
    private bool holding;
    private bool isDragging;
    private double bubbleWidth;
    private int sequence;

    // Hover dwell, and the exit grace that bridges the gap to the bubble.
    private int dwellToken;
    private bool dwellPending;
    private int graceToken;
    private bool gracePending;
    private int snapToken;

    // The left-button interaction in progress, once the button is down inside the
    // resting target. A click acts on release, a move past the slop turns it into a
    // drag.
    private Press? press;
    private Drag? drag;
    // A press on the Stop button, armed until the button is released.
    private bool stopPress;

    private bool disposed;

    public PillState State => state;
    public PillText Text => text;

    /// <summary>Microphone name passed to the content of the shown state.</summary>
    public string? MicrophoneName { get => microphoneName; set => OnPillThread(() => microphoneName = value); }

    /// <summary>The Stop action in a hands-free pill.</summary>
    public Action? OnStop { get; set; }
    /// <summary>Fires when the resting pill is clicked.</summary>
    public Action? OnClick { get; set; }
    /// <summary>Fires when a context-menu action is chosen.</summary>
    public Action<PillMenuAction>? OnMenu { get; set; }
    /// <summary>Supplies the retry/undo state only when the context menu is opened.</summary>
    public Func<PillLastDictationMenu>? LastDictationMenu { get; set; }
    /// <summary>Fires when a press turns into a real drag, and again when it ends.</summary>
    public Action<bool>? OnDragChanged { get; set; }
    /// <summary>Fires when a drag settles on another spot (not when it is dropped back).</summary>
    public Action<PillSpot>? OnSpotChanged { get; set; }

    /// <summary>Always show the idle bar, without a hover.</summary>
    public bool ShowsIdleBar
    {
        get => showsIdleBar;
        set => OnPillThread(() =>
        {
            if (showsIdleBar == value) return;
            showsIdleBar = value;
            IdleBarChanged();
        });
    }

    public PillSpot Spot => spot;

    public PillMicrophoneMenu MicrophoneMenu
    {
        get => microphoneMenu;
        set => OnPillThread(() => microphoneMenu = value ?? PillMicrophoneMenu.Empty);
    }

    /// <summary>The hold-to-talk hotkey the hover bubble names. Changing it re-measures
    /// the bubble.</summary>
    public string HoldKeyLabel
    {
        // An unset label falls back to the text's name for the right Option key.
        get => holdKeyLabel ?? text.KeyName("rightOption");
        set => OnPillThread(() =>
        {
            // Whitespace clears the custom label and brings back the default name.
            var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (trimmed == holdKeyLabel) return;
            holdKeyLabel = trimmed;
            HoldKeyChanged();
        });
    }

    public string Language
    {
        get => language;
        set => OnPillThread(() =>
        {
            // A blank language falls back to English.
            var next = string.IsNullOrWhiteSpace(value) ? "en" : value.Trim();
            if (next == language) return;
            language = next;
            text = PillText.For(next);
            HoldKeyChanged();
            // The resting content carries localized text, so a hovering mark is redrawn in the new
            // language.
            if (stage.Kind == PillStageKind.Hover && drag is null)
                ShowRestContent(spot, driver.ReduceMotion);
        });
    }

    /// <summary>Lets the idle bar and hovering pill be dragged to another spot.</summary>
    public bool IsDragEnabled
    {
        get => isDragEnabled;
        set => OnPillThread(() =>
        {
            isDragEnabled = value;
            // Turning dragging off ends a live drag where it started.
            if (!value && isDragging)
                EndDrag(cancelled: true);
        });
    }

    public bool IsDragging => isDragging;

    /// <summary>The work area of the screen the window is on, in physical pixels.</summary>
    public PillRect? ScreenArea => screen?.PhysicalWorkArea;

    public PillPresenter(string language = "en") : this(new PillWindow(), language) { }

    internal PillPresenter(IPillWindowDriver driver, string language)
    {
        this.driver = driver;
        scene = driver.Scene;
        this.language = language ?? "en";
        text = PillText.For(this.language);
        bubbleWidth = MeasureBubble();

        // Callbacks still arriving after disposal are ignored. A mouse event then reports
        // unhandled.
        driver.ScreensChanged = () => { if (!disposed) ScreensChanged(); };
        driver.Mouse = e => !disposed && OnMouse(e);
    }

    /// <summary>Show a state on the pill. `screenArea` is the focused monitor's
    /// working area in physical pixels; when null the pill stays on its current
    /// screen (or goes to the pointer's screen the first time).</summary>
    public void Show(PillState state, PillRect? screenArea = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!driver.CheckAccess())
        {
            driver.Post(() => Show(state, screenArea));
            return;
        }
        if (disposed) return;

        // Hidden has no spec. A state that yields no spec is also treated as hiding.
        var spec = state is PillState.Hidden
            ? null
            : PillSpec.Make(state, text, driver.Measurer, microphoneName);
        if (spec is null)
        {
            Hide();
            return;
        }

        // A new state cancels a live drag and any hover interaction.
        if (isDragging) EndDrag(cancelled: true);

        // The press is marked done rather than cleared. A non-null press keeps the window taking
        // the mouse until the button is released, but a done press neither clicks on release nor
        // starts a drag.
        if (press is not null) press.Done = true;
        if (driver.IsMenuOpen) driver.CloseMenu();
        CancelHoverTimers();
        holding = false;

        // The frame changes when the pill appears anew or the new state has
        // another key than the current one.
        bool wasHidden = this.state is PillState.Hidden;
        // Comparing spec keys rather than states means a new level or text in the same kind of
        // state only updates content. It keeps the bars and skips the width animation and the
        // announcement.
        bool reframe = wasHidden || spec.Key != this.spec?.Key;
        // Read before this.spec is replaced; the change animation grows from this width. It is 0
        // when nothing was shown.
        var previousWidth = this.spec?.Width ?? 0;
        this.state = state;
        this.spec = spec;
        scene.ReduceMotion = driver.ReduceMotion;

        // The bars start from empty on a new frame; otherwise they continue from
        // the current levels.
        if (state is PillState.Listening listening)
            scene.SetLevels(PillBars.Push(listening.Level, reframe ? [] : scene.Levels));
        else
            scene.SetLevels([]);

        // A given work area picks its screen; a visible pill otherwise stays on its
        // screen, and a pill that appears anew goes to the pointer's screen.
        PillScreen? screenToUse;
        // A given work area that matches no known screen falls back to the current screen, then
        // the pointer's.
        if (screenArea is { } area)
            screenToUse = PillPlacement.ScreenMatching(area, driver.Screens)
                ?? screen ?? PointerScreen();
        else if (driver.IsVisible && screen is not null)
            screenToUse = screen;
        else
            screenToUse = PointerScreen();
        // Screen changes go by reference. A matching screen that is the same instance causes no
        // re-placement.
        if (screenToUse != screen)
        {
            screen = screenToUse;
            // Only a visible window is re-fitted here. A hidden one is placed by the first visible
            // step of the show run.
            if (driver.IsVisible) Place();
        }

        hovering = false;

        if (wasHidden)
        {
            if (driver.IsVisible) driver.OrderFront();
            Run(PillTimeline.Show(spec.Width, stage, driver.ReduceMotion));
        }
        else if (reframe)
        {
            // Another state on a pill already up: the pill changes its width and content.
            if (stage.Kind == PillStageKind.Pill)
                Run(PillTimeline.Change(previousWidth, spec.Width, driver.ReduceMotion));
        }
        else
        {
            // The same kind of state: only the content is updated in place.
            scene.UpdateContent(spec);
        }

        UpdateMouse();
        // A new frame is announced once.
        if (reframe)
        {
            var note = spec.Announcement;
            // The announcement is made only when the frame changes, not on level or text updates.
            if (note is not null) driver.Announce(note, state.IsTransient);
        }
    }

    /// <summary>Dismiss the pill, back to its resting form (hidden, or the idle-bar stub).</summary>
    public void Hide()
    {
        if (!driver.CheckAccess())
        {
            driver.Post(Hide);
            return;
        }
        // Hiding an already hidden pill does nothing and does not restart the hide run.
        if (disposed || state is PillState.Hidden) return;
        state = new PillState.Hidden();
        spec = null;
        stopPress = false;
        scene.SetStopPressed(false);
        scene.SetLevels([]);
        // Hiding goes to the idle-bar stub or to nothing, as ShowsIdleBar asks.
        Run(PillTimeline.Hide(showsIdleBar, driver.ReduceMotion));
        UpdateMouse();
    }

    /// <summary>Move the pill to `newSpot`, springing across the screen when animated.</summary>
    public void SetSpot(PillSpot newSpot, bool animated)
    {
        if (!driver.CheckAccess())
        {
            driver.Post(() => SetSpot(newSpot, animated));
            return;
        }
        if (disposed || newSpot == spot) return;
        if (isDragging) EndDrag(cancelled: true);
        spot = newSpot;
        // The spot is kept even when the pill is not on screen; the next placement uses it.
        if (screen is null || !driver.IsVisible) return;

        if (stage.Kind == PillStageKind.Hover) ShowRestContent(newSpot, driver.ReduceMotion);
        // Reduced motion jumps straight to the new home box.
        if (!animated || driver.ReduceMotion)
        {
            Place();
        }
        else
        {
            // A spring across the screen needs the full-screen overlay window. The snap returns to
            // the home box when it settles.
            EnterOverlay();
            scene.SetAlign(CurrentAlign);
            scene.Move(TargetOf(stage), new PillAnim.Spring(PillMetrics.Snap));
            StartSnap();
        }
        UpdateDecor();
        UpdateMouse();
    }

    /// <summary>Abandon a drag in progress, for tests and settings.</summary>
    public void CancelDrag()
    {
        if (!driver.CheckAccess())
        {
            driver.Post(CancelDrag);
            return;
        }
        if (!isDragging) return;
        EndDrag(cancelled: true);
    }

    /// <summary>Tells the pill whether the hotkey is held: while it is, a hovering
    /// resting pill collapses and a pending press is disarmed.</summary>
    public void SetHolding(bool held)
    {
        if (!driver.CheckAccess())
        {
            driver.Post(() => SetHolding(held));
            return;
        }
        // Repeated reports of the same hold state are ignored.
        if (disposed || held == holding) return;
        holding = held;

        // Decor and mouse handling follow the new hold state whatever happens below.
        try
        {
        if (held)
        {
            CancelHoverTimers();
            if (press is not null) press.Done = true;
            if (driver.IsMenuOpen) driver.CloseMenu();
            // A hover collapses only at rest and not during a drag. A shown state or a drag keeps
            // its shape while the hotkey is held.
            if (state is PillState.Hidden && drag is null && (hovering || stage.Kind == PillStageKind.Hover))
            {
                hovering = false;
                if (stage.Kind == PillStageKind.Hover) Run(PillTimeline.HoverOut(driver.ReduceMotion));
            }
        }
        }
        finally
        {
            UpdateDecor();
            UpdateMouse();
        }
    }

    // MARK: Staged animation

    /// <summary>Run a sequence of targets with their delays, opacity, scale and the
    /// content swap. The newest run supersedes the old: a delayed step whose
    /// sequence number is stale does nothing.</summary>
    private void Run(IReadOnlyList<PillStep> steps)
    {
        // Each run takes a new sequence number, so delayed steps of an older run see a stale
        // number and do nothing. Anything else that bumps sequence (BeginDrag) cancels the pending
        // steps the same way.
        int mine = ++sequence;
        foreach (var step in steps)
        {
            if (step.At <= 0) Apply(step);
            else driver.After(step.At, () => { if (!disposed && sequence == mine) Apply(step); });
        }
    }

    private void Apply(PillStep step)
    {
        var target = step.Stage;
        // A pill stage takes its width from the current spec.
        if (target.Kind == PillStageKind.Pill && spec is not null)
            target = PillStage.Pill(spec.Width);
        // Without a chosen screen, use the pointer's.
        screen ??= PointerScreen();
        bool reduceMotion = driver.ReduceMotion;
        scene.ReduceMotion = reduceMotion;

        // A visible step brings the window on screen first.
        if (step.Opacity > 0 && !driver.IsVisible)
        {
            Place();
            driver.OrderFront();
        }

        stage = target;
        scene.SetAlign(CurrentAlign);
        scene.Move(TargetOf(target), reduceMotion ? null : PillAnim.From(step.Spring));
        scene.SetOpacity(step.Opacity, reduceMotion ? null : PillAnim.From(step.Fade));
        // Reduced motion always shows full scale, whatever the step asks.
        scene.SetScale(reduceMotion ? 1.0 : step.Scale, reduceMotion ? null : PillAnim.From(step.ScaleSpring));

        switch (step.ContentChange)
        {
            case PillStepContent.OutContent: scene.ClearContent(); break;
            // State content is shown only while a spec exists. A step left over from an older show
            // does nothing after the pill was hidden.
            case PillStepContent.State s when spec is { } sp:
                scene.ShowContent(new PillLayerKind.State(sp), reduceMotion ? 0 : s.Delay);
                break;
            case PillStepContent.Hover h:
                scene.ShowContent(HoverContent(spot), reduceMotion ? 0 : h.Delay);
                break;
        }

        // Once hidden, the window is ordered out after the step ends, unless a
        // later run got there first.
        if (target.Kind == PillStageKind.None)
            OrderOutLater(reduceMotion ? 0 : PillTimeline.Duration(new[] { step }) - step.At);

        UpdateDecor();
        UpdateMouse();
    }

    private void OrderOutLater(double delay)
    {
        // The current sequence is captured at scheduling time. A later Run bumps it and stops this
        // order-out, so a pill shown again during the fade is not taken off screen.
        int mine = sequence;
        if (delay <= 0) { OrderOut(); return; }
        // The extra 0.05 s lets the last animation finish before the window is ordered out.
        driver.After(delay + 0.05, OrderOut);

        void OrderOut()
        {
            // Re-checked when the timer fires: the pill must still be hidden and at rest. It must
            // not be in the full-screen overlay, which a snap or drag still needs.
            if (disposed || sequence != mine || stage.Kind != PillStageKind.None ||
                state is not PillState.Hidden || overlay) return;
            driver.OrderOut();
            scene.ClearContent();
            UpdateMouse();
        }
    }

    // MARK: Geometry

    /// <summary>Fit the window to the current screen and lay the shapes out inside it.</summary>
    private void Place()
    {
        if (screen is not { } scr) return;
        // The full screen frame in overlay, otherwise the small home box for the spot.
        var frame = overlay ? scr.Frame : PillGeometry.HomeBox(spot, scr);
        var shape = TargetOf(stage);
        driver.SetFrame(frame, scr, () =>
        {
            scene.SetWindow(frame);
            scene.SetAlign(CurrentAlign);
            scene.SettleGrab();
            scene.Move(shape, null);
        });
        UpdateDecor();
    }

    private PillShapeTarget TargetOf(PillStage s) =>
        PillGeometry.Target(s, spot, screen ?? PointerScreen());

    private PillContentAlign CurrentAlign =>
        PillGeometry.ContentAlign(spot, drag is not null);

    // MARK: Hover content and its annotation

    private PillLayerKind HoverContent(PillSpot? at) =>
        new PillLayerKind.Mic(text.MicButton,
            at is { } a && PillGeometry.IsSide(a));

    private PillBubble? CurrentBubble()
    {
        if (screen is null) return null;
        var target = PillGeometry.Target(PillStage.Hover, spot, screen);
        return new PillBubble(
            PillGeometry.BubbleFrame(target.Frame, spot, bubbleWidth),
            text.HoverLead, HoldKeyLabel,
            PillGeometry.BubbleSlide(spot));
    }

    private double MeasureBubble() =>
        PillGeometry.BubbleWidth(text.HoverLead, HoldKeyLabel, driver.Measurer);

    // MARK: Screen

    private PillScreen PointerScreen() => PillPlacement.PointerScreen(driver.Pointer, driver.Screens);

    private PillPoint PointerDip => ToDip(driver.Pointer);

    private PillPoint ToDip(PillPoint physical) => (screen ?? PointerScreen()).ToDip(physical);

    private void SetWindow(PillRect frame)
    {
        if (screen is not { } scr) return;
        driver.SetFrame(frame, scr, () => scene.SetWindow(frame));
    }

    private void EnterOverlay()
    {
        if (overlay || screen is not { } scr) return;
        overlay = true;
        SetWindow(scr.Frame);
    }

    private void LeaveOverlay()
    {
        if (!overlay || screen is not { } scr) return;
        overlay = false;
        SetWindow(PillGeometry.HomeBox(spot, scr));
    }

    /// <summary>Let a spot change spring into place, then come back to the small window.</summary>
    private void StartSnap()
    {
        snapping = true;
        int mine = ++snapToken;
        if (driver.ReduceMotion)
        {
            Settle();
            return;
        }
        driver.After(PillSpringMath.SettleTime(PillMetrics.Snap), () =>
        {
            if (!disposed && snapToken == mine) Settle();
        });
    }

    private void Settle()
    {
        snapping = false;
        scene.SetGhosts([]);
        scene.SetHot(null, false);
        LeaveOverlay();
        if (state is PillState.Hidden)
        {
            scene.SettleGrab();
            // A settled pill stays hovering; a pointer already outside starts the exit grace.
            if (stage.Kind == PillStageKind.Hover)
            {
                hovering = true;
                // A snap that settles with the pointer outside the mark starts the grace, so the
                // hover does not stay open.
                if (RestArea() is not { } here || !here.Contains(PointerDip)) StartGrace();
            }
        }
        UpdateDecor();
        UpdateMouse();
    }

    // MARK: Idle bar and rest options

    private void IdleBarChanged()
    {
        // Turning the idle bar off cancels a live drag.
        if (!showsIdleBar && isDragging) EndDrag(cancelled: true);
        if (state is not PillState.Hidden) return;
        bool reduceMotion = driver.ReduceMotion;
        switch (stage.Kind)
        {
            // Drop, None and Bar/Hover are each handled; other stages keep their current form.
            case PillStageKind.Drop:
                // A dropped mark goes to the resting form the setting asks for.
                Run(PillTimeline.Hide(showsIdleBar, reduceMotion));
                break;
            case PillStageKind.None:
                if (showsIdleBar) Run(PillTimeline.IdleBar(true, reduceMotion));
                break;
            case PillStageKind.Bar or PillStageKind.Hover:
                // The idle bar is turned off: drop the hover and fade the bar out.
                if (!showsIdleBar)
                {
                    CancelHoverTimers();
                    hovering = false;
                    if (driver.IsMenuOpen) driver.CloseMenu();
                    Run(PillTimeline.IdleBar(false, reduceMotion));
                }
                break;
        }
        UpdateDecor();
        UpdateMouse();
    }

    private void HoldKeyChanged()
    {
        bubbleWidth = MeasureBubble();
        UpdateDecor();
    }

    // MARK: Hover: mouse tracking, dwell and grace

    private bool CanRest =>
        state is PillState.Hidden
        && stage.Kind is PillStageKind.Bar or PillStageKind.Hover
        && !holding && !snapping && drag is null && driver.IsVisible;

    /// <summary>The area where the resting target lives, for hit testing.</summary>
    private PillRect? RestArea() =>
        CanRest && screen is not null ? PillGeometry.HitRect(TargetOf(stage).Frame) : null;

    /// <summary>The Stop button of a pill state that has one, in DIPs, or null
    /// outside of it.</summary>
    private PillRect? StopRect()
    {
        if (spec is not { HasStop: true } || stage.Kind != PillStageKind.Pill
            || screen is null || !driver.IsVisible) return null;
        // 44 is the pill height used to lay out the content frame.
        return PillGeometry.StopRect(PillGeometry.ContentFrame(
            new PillSize(spec.Width, PillLayout.Height), TargetOf(stage).Frame, CurrentAlign));
    }

    /// <summary>Take the mouse only while the pointer is over the Stop button or the
    /// resting mark, or an interaction is in progress. The rest of the window stays
    /// click-through.</summary>
    private void UpdateMouse()
    {
        var point = PointerDip;
        var stop = StopRect();
        var rest = RestArea();
        // The window takes the mouse for the whole of a press, drag or Stop press, even with the
        // pointer outside every target. Otherwise the release would be lost.
        bool interactive = drag is not null || press is not null || stopPress
            || stop is { } s && s.Contains(point)
            || rest is { } r && r.Contains(point);
        // The Stop button wins over the rest area; both cannot apply at once, since StopRect needs
        // the pill stage and RestArea the bar or hover stage.
        scene.SetHitArea(stop ?? rest);
        driver.SetIgnoresMouse(!interactive);
    }

    /// <summary>Show the hover bubble while the resting pill is hovered, and light
    /// the microphone under the pointer.</summary>
    private void UpdateDecor()
    {
        var bubble = CurrentBubble();
        bool show = state is PillState.Hidden && stage.Kind == PillStageKind.Hover
            && hovering && drag is null && !snapping && driver.IsVisible;
        if (bubble is not null)
        {
            // While the exit grace is pending, a hidden bubble is not brought back, but a bubble
            // already showing stays up. This bridges the pointer's trip from the mark to the
            // bubble.
            bool visible = show && (scene.BubbleVisible || !gracePending);
            // The bubble's frame and text are refreshed only while it shows or is already hidden.
            // A bubble being dismissed keeps its last frame.
            if (visible || !scene.BubbleVisible) scene.SetBubble(bubble);
            scene.ShowBubble(visible);
        }
        else
        {
            scene.ShowBubble(false);
        }

        bool micHot = show && screen is not null
            && PillGeometry.IsOnMic(PointerDip, TargetOf(PillStage.Hover).Frame);
        scene.SetMicHot(micHot, true);
    }

    private bool OnMouse(PillMouseEvent e)
    {
        switch (e)
        {
            case PillMouseEvent.Moved:
                if (stopPress)
                {
                    // A release the window missed clears the latch.
                    if (!driver.LeftButtonDown) ReleaseLost();
                    else scene.SetStopPressed(StopRect() is { } s && s.Contains(PointerDip));
                }
                else if (drag is null && press is null) PointerMoved();
                else if (!driver.LeftButtonDown) ReleaseLost();
                return false;

            case PillMouseEvent.Down down:
                // A click that happens while the button still counts as down
                // (it was let go outside of the window) resets the old one.
                if (drag is not null || press is not null || stopPress) ReleaseLost();
                {
                var p = ToDip(down.At);
                if (StopRect() is { } stop && stop.Contains(p))
                {
                    stopPress = true;
                    scene.SetStopPressed(true);
                    UpdateMouse();
                    return true;
                }
                if (RestArea() is not { } rest || !rest.Contains(p)) return false;
                // A press on the resting mark closes any open menu and stops the hover timers.
                if (driver.IsMenuOpen) driver.CloseMenu();
                CancelHoverTimers();
                press = new Press(p);
                UpdateMouse();
                return true;
                }

            case PillMouseEvent.Dragged moved:
            {
                var p = ToDip(moved.At);
                if (stopPress)
                {
                    scene.SetStopPressed(StopRect() is { } s && s.Contains(p));
                    return true;
                }
                if (drag is not null)
                {
                    Follow(p);
                    return true;
                }
                var active = press;
                if (active is null) return false;
                // 3 DIPs of slop. Moved is set even when no drag can begin, so a press that
                // wandered never counts as a click.
                if (!active.Moved && !active.Done && p.DistanceTo(active.Start) >= PillGeometry.DragThreshold)
                {
                    active.Moved = true;
                    if (isDragEnabled && CanRest) BeginDrag(active, p);
                }
                return true;
            }

            case PillMouseEvent.Up up:
            {
                if (stopPress)
                {
                    stopPress = false;
                    scene.SetStopPressed(false);
                    // Stop fires only if the release lands inside the button. Sliding off before
                    // letting go abandons it.
                    var fired = StopRect() is { } stop && stop.Contains(ToDip(up.At));
                    UpdateMouse();
                    // Mouse handling is updated before the callback runs, since OnStop may show a
                    // new state.
                    if (fired) StopClicked();
                    return true;
                }
                if (drag is not null)
                {
                    press = null;
                    EndDrag(cancelled: false);
                    return true;
                }
                var released = press;
                if (released is null) return false;
                press = null;
                // Not a click if the state changed or a hold began during the press (Done), or the
                // mark stopped being at rest.
                if (!released.Moved && !released.Done && CanRest) OnClick?.Invoke();
                PointerMoved();
                return true;
            }

            case PillMouseEvent.RightClick rightClick:
            {
                var p = ToDip(rightClick.At);
                if (RestArea() is not { } rest || !rest.Contains(p)) return false;
                CancelHoverTimers();
                PillLastDictationMenu lastMenu;
                // A failing or absent supplier gives a menu with retry and undo unavailable, so
                // the menu still opens.
                try { lastMenu = LastDictationMenu?.Invoke() ?? new(false, false, false); }
                catch (Exception) { lastMenu = new(false, false, false); }
                var items = PillMenu.Items(text, microphoneMenu, lastMenu);
                // The menu can report a choice after the presenter was disposed; that choice is
                // dropped.
                driver.PopUpMenu(items, rightClick.At, a => { if (!disposed) OnMenu?.Invoke(a); });
                PointerMoved();
                return true;
            }

            default:
                return false;
        }
    }

    private void ReleaseLost()
    {
        press = null;
        if (stopPress)
        {
            stopPress = false;
            scene.SetStopPressed(false);
        }
        if (drag is not null) EndDrag(cancelled: false);
        PointerMoved();
    }

    /// <summary>Track the pointer over the resting pill: entering starts the dwell
    /// that expands it, leaving starts the grace that collapses it.</summary>
    private void PointerMoved()
    {
        UpdateMouse();
        try
        {
            // No dwell while a press is held or the mark is not at rest.
            if (press is not null || RestArea() is not { } area) { CancelDwell(); return; }
            if (area.Contains(PointerDip))
            {
                CancelGrace();
                if (!hovering && !dwellPending) StartDwell();
            }
            else
            {
                CancelDwell();
                if (hovering && !gracePending) StartGrace();
            }
        }
        finally
        {
            UpdateDecor();
        }
    }

    /// <summary>The resting pill expands once the pointer has stayed over it for 120 ms.</summary>
    private void StartDwell()
    {
        dwellPending = true;
        int token = ++dwellToken;
        driver.After(PillTimeline.HoverDwell, () =>
        {
            if (disposed || dwellToken != token) return;
            dwellPending = false;
            // Re-checked when the dwell fires. The pointer may have left, or a press started,
            // during the 120 ms.
            if (hovering || press is not null) return;
            if (RestArea() is not { } area || !area.Contains(PointerDip)) return;
            hovering = true;
            Run(PillTimeline.HoverIn(driver.ReduceMotion));
            UpdateMouse();
        });
    }

    /// <summary>A leave collapses the hover only after a 200 ms grace, forgiving a
    /// brief slip off the pill.</summary>
    private void StartGrace()
    {
        gracePending = true;
        int token = ++graceToken;
        driver.After(PillTimeline.HoverGrace, () =>
        {
            if (disposed || graceToken != token) return;
            gracePending = false;
            // An open context menu holds the hover open even with the pointer elsewhere.
            if (!hovering || press is not null || !CanRest || driver.IsMenuOpen) return;
            if (RestArea() is { } area && area.Contains(PointerDip)) return;
            hovering = false;
            Run(PillTimeline.HoverOut(driver.ReduceMotion));
            UpdateMouse();
        });
    }

    private void CancelDwell()
    {
        // Bumping the token makes the timer already scheduled a no-op; the scheduled callback
        // cannot be removed.
        if (!dwellPending) return;
        dwellPending = false;
        dwellToken++;
    }

    private void CancelGrace()
    {
        if (!gracePending) return;
        gracePending = false;
        graceToken++;
    }

    private void CancelHoverTimers()
    {
        CancelDwell();
        CancelGrace();
    }

    // MARK: Drag to move

    private void BeginDrag(Press from, PillPoint p)
    {
        if (screen is not { } scr) return;
        CancelHoverTimers();
        // The shape the pill is lifted from sets the grab point and the clamp size.
        var lifted = PillGeometry.GrabbedShape(spot, scr);
        // The grab point is kept as a fraction of the lifted shape, so it stays under the pointer
        // when the body reshapes.
        drag = new Drag(spot, PillGeometry.GrabFraction(from.Start, lifted), lifted.Size);
        isDragging = true;
        // Bumping sequence drops any pending timeline steps, so a late step cannot move or reshape
        // the body once it is lifted.
        sequence++;
        // While dragged, the pill counts as hovering at the hover stage. Ending or cancelling the
        // drag lands in that same stage.
        hovering = true;
        stage = PillStage.Hover;
        EnterOverlay();

        bool reduceMotion = driver.ReduceMotion;
        scene.ReduceMotion = reduceMotion;
        scene.SetGhosts(PillGeometry.Ghosts(scr).Select(g => new PillGhost(g.Item1, g.Item2)));
        // No previous spot yet, so the first pick has no pull toward any spot.
        var near = Nearest(p, null);
        drag.Near = near;
        // The lifted body follows the pointer at the grab point.
        scene.SetAlign(PillContentAlign.Centered);
        scene.SetGrab(drag.Grab);
        scene.Follow(DragAnchor(p, near));
        scene.Reshape(PillGeometry.LiftedSize(near), reduceMotion ? null : new PillAnim.Spring(PillMetrics.Lift));
        scene.SetScale(reduceMotion ? 1.0 : PillGeometry.LiftScale, reduceMotion ? null : new PillAnim.Spring(PillMetrics.Lift));
        scene.SetLift(1.0, reduceMotion ? null : new PillAnim.Spring(PillMetrics.Lift));
        scene.SetOpacity(1.0, null);
        ShowRestContent(near, reduceMotion);
        scene.SetHot(near, false);
        scene.ShowGhosts(true);
        UpdateDecor();
        UpdateMouse();
        OnDragChanged?.Invoke(true);
    }

    private void Follow(PillPoint p)
    {
        if (drag is null) return;
        var near = Nearest(p, drag.Near);
        if (near != drag.Near)
        {
            var previous = PillGeometry.LiftedSize(drag.Near);
            drag.Near = near;
            scene.SetHot(near, true);
            var liftedNow = PillGeometry.LiftedSize(near);
            // Spots with the same lifted size only change the highlight; reshaping and new content
            // happen only when the size differs.
            if (previous != liftedNow)
            {
                bool reduceMotion = driver.ReduceMotion;
                scene.Reshape(liftedNow, reduceMotion ? null : new PillAnim.Spring(PillMetrics.Morph));
                ShowRestContent(near, reduceMotion);
            }
        }
        scene.Follow(DragAnchor(p, near));
    }

    private void EndDrag(bool cancelled)
    {
        var d = drag;
        // Ending a drag that is not live does nothing, so repeated cancels are harmless.
        if (d is null) return;
        drag = null;
        isDragging = false;
        // A press still held after a cancelled drag cannot click or start another drag on release.
        if (press is not null) press.Done = true;

        // A cancelled drag, or one with no nearest spot, returns to where it started.
        var settled = cancelled || d.Near is not { } near ? d.Origin : near;
        // Compared before spot is overwritten, so OnSpotChanged fires only for a real move.
        bool moved = settled != spot;
        spot = settled;
        stage = PillStage.Hover;
        hovering = true;

        bool reduceMotion = driver.ReduceMotion;
        scene.ReduceMotion = reduceMotion;
        scene.SetAlign(CurrentAlign);
        scene.Move(TargetOf(PillStage.Hover), reduceMotion ? null : new PillAnim.Spring(PillMetrics.Snap));
        scene.SetScale(1.0, reduceMotion ? null : new PillAnim.Spring(PillMetrics.Lift));
        scene.SetLift(0.0, reduceMotion ? null : new PillAnim.Spring(PillMetrics.Lift));
        // The resting content for the spot the drag settled on.
        ShowRestContent(settled, reduceMotion);
        scene.ShowGhosts(false);
        // The overlay window is left only after the snap spring settles, so the spring is not
        // clipped by the small window.
        StartSnap();

        UpdateDecor();
        UpdateMouse();
        OnDragChanged?.Invoke(false);
        if (moved) OnSpotChanged?.Invoke(settled);
    }

    private void ShowRestContent(PillSpot? at, bool reduceMotion) =>
        scene.ShowRest(HoverContent(at), reduceMotion ? 0 : PillTimeline.HoverContentDelay);

    /// <summary>The point the body is anchored at while dragged: the grab point of
    /// the dragged frame, which is kept within the screen.</summary>
    private PillPoint DragAnchor(PillPoint p, PillSpot? near) =>
        drag is not null && screen is { } scr
            ? PillScene.Anchor(
                PillGeometry.DraggedFrame(p, drag.Grab, PillGeometry.LiftedSize(near), scr.Frame),
                drag.Grab)
            : p;

    private PillSpot? Nearest(PillPoint p, PillSpot? previous)
    {
        if (drag is not { } active || screen is not { } scr) return previous;
        // Compare the body's magnet point with each ghost's centre, with a 24 DIP
        // pull toward the previous spot.
        var bodyCenter = PillGeometry.MagnetPoint(p, active.Grab, active.Grabbed, scr.Frame);
        var spots = scene.Ghosts.Select(g => (g.Spot, g.Target.Frame.Center)).ToArray();
        // The 24 DIP pull keeps the chosen spot from flickering when the body sits between two
        // ghosts.
        return PillGeometry.NearestSpot(bodyCenter, spots, previous, PillGeometry.MagnetHysteresis);
    }

    // MARK: Hands-free stop

    private void StopClicked()
    {
        if (state.Kind != PillStateKind.HandsFree) return;
        OnStop?.Invoke();
    }

    private void ScreensChanged()
    {
        if (isDragging) EndDrag(cancelled: true);
        // A screen that went away falls back to another one, and a visible window
        // is re-fitted at once, without a move animation.
        if (screen is null) return;
        // The screen is looked up again by its id, since the old screen object can be stale after
        // the change.
        screen = PillPlacement.AfterScreensChange(screen.Id, driver.Pointer, driver.Screens);
        if (!driver.IsVisible) return;
        // The snap timer is disowned and overlay dropped without resizing the window, because
        // Place below fits the window to the home box on the new screen.
        if (snapping)
        {
            snapToken++;
            snapping = false;
            overlay = false;
            scene.SetGhosts([]);
            scene.SetHot(null, false);
        }
        if (stage.Kind == PillStageKind.Hover && drag is null)
            ShowRestContent(spot, driver.ReduceMotion);
        Place();
        UpdateMouse();
    }

    // MARK: Thread marshalling

    private void OnPillThread(Action work)
    {
        // Disposal is checked when the work runs, because a posted call can run after Dispose.
        if (driver.CheckAccess()) { if (!disposed) work(); }
        else driver.Post(() => { if (!disposed) work(); });
    }

    public void Dispose()
    {
        // Disposal runs on the pill thread like every other change.
        if (!driver.CheckAccess()) { driver.Post(Dispose); return; }
        if (disposed) return;
        disposed = true;
        driver.CloseMenu();
        driver.OrderOut();
        (driver as IDisposable)?.Dispose();
    }

    /// <summary>The work area of the monitor a window is on.</summary>
    public static PillRect? ScreenAreaForWindow(nint hwnd) => PillScreens.WorkAreaForWindow(hwnd);

    // MARK: Drag bookkeeping

    private sealed class Press(PillPoint start)
    {
        public PillPoint Start { get; } = start;
        public bool Moved { get; set; }
        public bool Done { get; set; }
    }

    private sealed class Drag(PillSpot origin, PillPoint grab, PillSize grabbed)
    {
        public PillSpot Origin { get; } = origin;
        public PillPoint Grab { get; } = grab;
        /// <summary>The size the body is anchored and clamped at.</summary>
        public PillSize Grabbed { get; } = grabbed;
        public PillSpot? Near { get; set; }
    }
}
