using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Pill;

/// <summary>Every visual element of the pill</summary>
/// <remarks>
///   The renderer draws by reading this and nothing else; it picks up where the last change landed
///   through <see cref="Changed"/> rather than waiting for the next timer tick
/// </remarks>
internal sealed class PillScene
{
    /// <summary>The middle of the frame, where a shape keeps its grip unless told otherwise</summary>
    public static readonly PillPoint Middle = new(0.5, 0.5);

    /// <summary>Where the capsule sits on the screen, in physical pixels</summary>
    public PillRect Window { get; private set; }

    /// <summary>
    /// A new scene starts hidden: transparent, unlifted and at 0.6 scale.
    /// </summary>
    public PillChannel CentreX { get; } = new(0, 0.01);
    public PillChannel CentreY { get; } = new(0, 0.01);
    public PillChannel Width { get; } = new(PillGeometry.DropSize.Width, 0.01);
    public PillChannel Height { get; } = new(PillGeometry.DropSize.Height, 0.01);
    public PillChannel Opacity { get; } = new(0, 0.001);
    public PillChannel Scale { get; } = new(PillGeometry.GoneScale, 0.0005);
    public PillChannel Lift { get; } = new(0, 0.001);

    /// <summary>The point of the frame that <see cref="CentreX"/> and
    /// <see cref="CentreY"/> live on — see <see cref="Anchor"/></summary>
    public PillPoint Grab { get; private set; } = Middle;

    /// <summary>What's on it, bottom first</summary>
    public List<PillLayer> Layers { get; } = [];

    public PillContentAlign Align { get; private set; } = PillContentAlign.Centered;

    /// <summary>The newest levels from the microphone</summary>
    public float[] Levels { get; private set; } = [];

    /// <summary>The paste-clean controls</summary>
    public List<PillGhost> Ghosts { get; private set; } = [];
    public PillChannel GhostsOpacity { get; } = new(0, 0.001);

    /// <summary>The hot state has one visual truth. Input reports spots,
    /// the geometry says which spot is under the pointer, and this says
    /// which one is currently hot. Two event streams must not fight over
    /// it.</summary>
    public PillSpot? Hot { get; private set; }

    /// <summary>The sentence balloon, with its own visibility and fade</summary>
    public PillBubble? Bubble { get; private set; }
    public bool BubbleVisible { get; private set; }
    public PillChannel BubbleOpacity { get; } = new(0, 0.001);

    /// <summary>The balloon's own grow timing, starting alongside <see cref="BubbleOpacity"/>.
    /// Described as a growth factor, 0 = not yet grown, 1 = fully grown</summary>
    public PillChannel BubbleSlide { get; } = new(0, 0.001);

    /// <summary>How far the microphone's hot treatment has blended in, 0 = off, 1 = fully hot</summary>
    public PillChannel MicHotMix { get; } = new(0, 0.001);

    /// <summary>Whether the microphone is hot right now</summary>
    public bool MicHot { get; private set; }
    public bool StopPressed { get; private set; }

    /// <summary>Where the open editing bar's backdrop ends and the capsule around it begins</summary>
    public PillRect? HitArea { get; private set; }

    /// <summary>Whether every change snaps into place instead of animating</summary>
    public bool ReduceMotion { get; set; }

    public PillRect Frame => FrameOf(CentreX.Value, CentreY.Value, Width.Value, Height.Value);

    /// <summary>Where the frame is headed, not where it is — what the shadow is anchored to</summary>
    public PillRect TargetFrame => FrameOf(CentreX.Target, CentreY.Target, Width.Target, Height.Target);

    /// <summary>The spec of the newest content that isn't on its way out — drives the window
    /// backdrop, the pill style, and whatever the renderer asks of the content</summary>
    public PillSpec? Spec => Layers.LastOrDefault(l => !l.Leaving)?.Spec;

    /// <summary>The frame's top-left for a given centre — the grip is a fraction, not a pixel count,
    /// so a frame that's elastic changes which region of the frame the centre sits on rather than
    /// placing the controls at fixed pixel offsets</summary>
    private PillRect FrameOf(double cx, double cy, double w, double h) {
        // The grip shifts the frame by a fraction of its own size. With Grab at (0, 0.5), w = 200
        // and cx = 100, ox is 100 and the left edge lands at 100, so the centre channel marks the
        // left edge.
        var ox = (0.5 - Grab.X) * w;
        var oy = (0.5 - Grab.Y) * h;
        return new PillRect(cx + ox - w / 2, cy + oy - h / 2, w, h);
    }

    /// <summary>The centre a channel should settle at so that an arbitrary frame sits under a grip</summary>
    public static PillPoint Anchor(PillRect frame, PillPoint grab) {
        // This is the inverse of FrameOf. A frame from 100 to 300 (MidX 200) with grab.X 0 gives
        // cx = 200 - 100 = 100, which FrameOf turns back into a left edge of 100.
        var cx = frame.MidX - (0.5 - grab.X) * frame.Width;
        var cy = frame.MidY - (0.5 - grab.Y) * frame.Height;
        return new PillPoint(cx, cy);
    }

    /// <summary>
    /// Under reduce-motion every animation becomes null, the same value SetHot passes for an
    /// instant change.
    /// </summary>
    private PillAnim? A(PillAnim? anim) => ReduceMotion ? null : anim;

    private void Notify() => Changed?.Invoke();
    public event Action? Changed;

    // MARK: -------- Motion --------

    public bool Step(double dt) {
        var animating = false;
        // Uses |= rather than || so every channel still steps after one has reported it is moving.
        foreach (var c in new[] { CentreX, CentreY, Width, Height, Opacity, Scale, Lift, GhostsOpacity,
                                  BubbleOpacity, BubbleSlide, MicHotMix })
            animating |= c.Step(dt);
        foreach (var ghost in Ghosts)
            animating |= ghost.Hot.Step(dt);
        // Walks backwards so RemoveAt doesn't skip the layer after a removed one. A leaving layer
        // stays drawn until its fade has finished.
        for (var i = Layers.Count - 1; i >= 0; i--) {
            var layer = Layers[i];
            animating |= layer.Opacity.Step(dt);
            if (layer.Leaving && !layer.Opacity.IsAnimating) Layers.RemoveAt(i);
        }
        return animating;
    }

    // MARK: -------- Controller-facing mutations --------

    /// <summary>What changes the picture: the frame moves</summary>
    public void Move(PillShapeTarget target, PillAnim? anim = null) {
        var a = A(anim);
        var centre = Anchor(target.Frame, Grab);
        CentreX.To(centre.X, a);
        CentreY.To(centre.Y, a);
        Width.To(target.Frame.Width, a);
        Height.To(target.Frame.Height, a);
        Notify();
    }

    /// <summary>The frame changes size in place, without moving its centre</summary>
    public void Reshape(PillSize size, PillAnim? anim = null) {
        var a = A(anim);
        Width.To(size.Width, a);
        Height.To(size.Height, a);
        Notify();
    }

    public void SetGrab(PillPoint grab) {
        // Only the grip changes, not the centre channels, so the drawn frame jumps. Going from
        // Middle to (0, 0.5) at width 200 moves it 100 to the right. SettleGrab returns to Middle
        // without a jump.
        if (grab == Grab) return;
        Grab = grab;
        Notify();
    }

    /// <summary>Returns the grip to the middle without changing where the frame is headed</summary>
    public void SettleGrab() {
        if (Grab == Middle) return;
        // Read before Grab changes, since FrameOf depends on Grab. The offset is how far the
        // middle sits from the centre target under the old grip, and shifting by it keeps the
        // target frame where it was.
        var targetFrame = TargetFrame;
        var offsetX = targetFrame.MidX - CentreX.Target;
        var offsetY = targetFrame.MidY - CentreY.Target;
        Grab = Middle;
        CentreX.Shift(offsetX);
        CentreY.Shift(offsetY);
        Notify();
    }

    /// <summary>The editing bar's own motion keeps driving these channels; this only declares
    /// the frame in which the shape is hit-testable.</summary>
    public void SetHitArea(PillRect? area) {
        if (area == HitArea) return;
        HitArea = area;
        Notify();
    }

    /// <summary>Tracks the pointer directly, with nothing to settle</summary>
    public void Follow(PillPoint centre) {
        CentreX.Set(centre.X);
        CentreY.Set(centre.Y);
        Notify();
    }

    public void SetOpacity(double opacity, PillAnim? anim = null) {
        // Compared with the target, not the current value, so repeating a request mid-animation
        // neither restarts it nor notifies.
        if (opacity == Opacity.Target) return;
        Opacity.To(opacity, A(anim));
        Notify();
    }

    public void SetScale(double scale, PillAnim? anim = null) {
        if (scale == Scale.Target) return;
        Scale.To(scale, A(anim));
        Notify();
    }

    /// <summary>Moves the capsule's lift towards a new level</summary>
    public void SetLift(double lift, PillAnim? anim = null) {
        if (lift == Lift.Target) return;
        Lift.To(lift, A(anim));
        Notify();
    }

    public void SetWindow(PillRect frame) {
        if (frame == Window) return;
        Window = frame;
        Notify();
    }

    public void SetAlign(PillContentAlign align) {
        if (align == Align) return;
        Align = align;
        Notify();
    }

    // MARK: -------- Content --------
    //
    // Callers that ask for a snap (reduce-motion, or a layer that's already leaving) go through
    // the same methods and let them choose — there's no second code path to keep in step.

    public void ShowContent(PillLayerKind kind, double delay) {
        // Every older layer fades out under the new one. Ids count up from 1, so a later layer has
        // the larger id.
        foreach (var old in Layers) Leave(old);
        var layer = new PillLayer(++nextLayer, kind);
        if (ReduceMotion)
            layer.Opacity.Set(1);
        else
            layer.Opacity.To(1, new PillAnim.Fade(PillFade.FadeIn, delay));
        Layers.Add(layer);
        // With no motion, outgoing layers are dropped here instead of waiting for Step.
        if (ReduceMotion) Layers.RemoveAll(l => l.Leaving);
        Notify();
    }

    private int nextLayer;

    /// <summary>Fades a layer out; <see cref="Step"/> removes it once the fade has ended</summary>
    private void Leave(PillLayer layer) {
        // A layer already leaving keeps its running fade instead of starting over.
        if (layer.Leaving) return;
        layer.Leaving = true;
        if (ReduceMotion)
            layer.Opacity.Set(0);
        else
            layer.Opacity.To(0, new PillAnim.Fade(PillFade.FadeOut, 0));
    }

    public void ClearContent() {
        // Also true for an empty list, so clearing nothing sends no notification.
        if (Layers.All(l => l.Leaving)) return;
        foreach (var l in Layers) Leave(l);
        if (ReduceMotion) Layers.Clear();
        Notify();
    }

    /// <summary>Per-frame state that must never interact with exit animation</summary>
    public void UpdateContent(PillSpec spec) {
        // Only a live layer with the same key is updated. A leaving layer keeps its old spec
        // through its fade, and no match means nothing changes.
        var top = Layers.LastOrDefault(l => !l.Leaving && l.Spec?.Key == spec.Key);
        if (top is null || top.Spec == spec) return;
        top.Kind = new PillLayerKind.State(spec);
        Notify();
    }

    /// <summary>Swaps the content in place when it's the same sort as what's showing; otherwise
    /// shows it afresh</summary>
    public void ShowRest(PillLayerKind kind, double delay) {
        var top = Layers.LastOrDefault(l => !l.Leaving);
        // A different sort, or nothing live, cross-fades through ShowContent; the same sort swaps
        // in place with no fade.
        if (top is null || !top.Kind.SameKind(kind)) { ShowContent(kind, delay); return; }
        if (top.Kind == kind) return;
        top.Kind = kind;
        Notify();
    }

    public void SetLevels(float[] levels) {
        // Compares contents, so a new array with the same readings doesn't notify.
        if (levels.AsSpan().SequenceEqual(Levels)) return;
        Levels = levels;
        Notify();
    }

    public void SetGhosts(IEnumerable<PillGhost> ghosts) {
        Ghosts = [.. ghosts];
        // A laid-out ghost set replaces the old one; the spot under the
        // pointer is being decided again against the new layout.
        Hot = null;
        Notify();
    }

    public void ShowGhosts(bool visible) {
        var opacity = visible ? 1.0 : 0.0;
        if (GhostsOpacity.Target == opacity) return;
        GhostsOpacity.To(opacity, A(new PillAnim.Fade(visible ? PillFade.FadeIn : PillFade.FadeOut, 0)));
        Notify();
    }

    /// <summary>Which ghost spot the pointer is over drives the hot treatment — an instant
    /// snap when not animated, a brief easing glow otherwise (see
    /// <see cref="PillAnim.Colour"/>)</summary>
    public void SetHot(PillSpot? spot, bool animated) {
        if (spot == Hot) return;
        Hot = spot;
        // Each ghost eases to 1 if it sits on the new spot and to 0 otherwise; a null spot cools
        // them all.
        foreach (var ghost in Ghosts)
            ghost.Hot.To(ghost.Spot == spot ? 1.0 : 0.0, A(animated ? new PillAnim.Colour() : null));
        Notify();
    }

    /// <summary>Wording changes are domain events, not animation props</summary>
    public void SetBubble(PillBubble bubble) {
        if (bubble == Bubble) return;
        Bubble = bubble;
        Notify();
    }

    /// <summary>Visibility is animation state, separate from the state machine's placement.</summary>
    public void ShowBubble(bool visible) {
        if (visible == BubbleVisible) return;
        BubbleVisible = visible;
        if (visible) {
            BubbleOpacity.To(1, A(new PillAnim.Fade(PillFade.FadeIn, PillTimeline.BubbleDelay)));
            // The balloon grows with a spring on the same 0.08 delay as its fade, but shrinks with
            // a plain fade-out and no delay.
            BubbleSlide.To(1, A(new PillAnim.Spring(PillMetrics.Morph, PillTimeline.BubbleDelay)));
        } else {
            BubbleOpacity.To(0, A(new PillAnim.Fade(PillFade.FadeOut, 0)));
            BubbleSlide.To(0, A(new PillAnim.Fade(PillFade.FadeOut, 0)));
        }
        Notify();
    }

    public void SetMicHot(bool hot, bool animated) {
        if (hot == MicHot) return;
        MicHot = hot;
        MicHotMix.To(hot ? 1 : 0, A(animated ? new PillAnim.Colour() : null));
        Notify();
    }

    /// <summary>Whether the stop control is being pressed</summary>
    public void SetStopPressed(bool pressed) {
        if (pressed == StopPressed) return;
        StopPressed = pressed;
        Notify();
    }
}
