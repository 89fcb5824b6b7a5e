using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Selnerex.Pill;

/// Retained overlay rendering. One DrawingVisual per stratum, composited in
/// order: ghosts, bubble, hit-area pad, then the scaled shape (lift, fill,
/// clipped content, edge).
///  • CompositionTarget.Rendering runs only while the scene changes or the
///    dot loop needs it; idle frames cost nothing.
internal sealed class PillSceneView : FrameworkElement
{
    private readonly VisualCollection children;
    private PillScene? scene;
    private bool ticking;
    private TimeSpan? lastFrame;
    private readonly DrawingVisual ghosts = new();
    private readonly DrawingVisual bubble = new();
    private readonly DrawingVisual pad = new();
    private readonly ContainerVisual shape = new();
    private readonly DrawingVisual lift = new();
    private readonly DrawingVisual fill = new();
    private readonly DrawingVisual content = new();
    private readonly DrawingVisual edge = new();
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    /// Drive from CompositionTarget.Rendering. When false, every scene
    /// change renders at once through RenderNow.
    public bool Live { get; set; } = true;

    public PillSceneView()
    {
        // Order here is z-order: ghosts at the bottom, the scaled shape on top. Lift must come
        // before fill so that fill covers the lift's interior.
        children = new VisualCollection(this) { ghosts, bubble, pad, shape };
        shape.Children.Add(lift);
        shape.Children.Add(fill);
        shape.Children.Add(content);
        shape.Children.Add(edge);

        // Each visual gets its own frozen effect. Only the lift and fill passes cast shadows;
        // content and edge stay sharp.
        lift.Effect = Shadow(PillPalette.LiftShadow);
        fill.Effect = Shadow(PillPalette.RestShadow);
        bubble.Effect = Shadow(PillPalette.RestShadow);

        SnapsToDevicePixels = false;
        Focusable = false;
    }

    public PillScene? Scene
    {
        get => scene;
        set
        {
            // Detach from the old scene first, so a replaced scene can no longer restart this
            // view's clock.
            if (scene != null) scene.Changed -= OnSceneChanged;
            scene = value;
            if (scene != null) scene.Changed += OnSceneChanged;
            OnSceneChanged();
        }
    }

    internal static DropShadowEffect Shadow(PillShadow s)
    {
        var e = new DropShadowEffect
        {
            Color = Colors.Black,
            Direction = 270,
            ShadowDepth = s.Y,
            BlurRadius = s.Blur * 1.5,
            Opacity = s.Opacity,
            RenderingBias = RenderingBias.Quality,
        };
        // Frozen, so the effect is immutable and WPF needn't track changes to it.
        e.Freeze();
        return e;
    }

    protected override int VisualChildrenCount => children.Count;
    protected override Visual GetVisualChild(int index) => children[index];

    /// A non-null backdrop so the whole panel area hit-tests as the control.
    protected override void OnRender(DrawingContext dc)
        => dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

    private void OnSceneChanged()
    {
        if (!Live) { RenderNow(); return; }
        StartClock();
    }

    private void StartClock()
    {
        // Guards against a second subscription, which would step the scene twice per frame.
        if (ticking) return;
        ticking = true;
        // Cleared so the first frame after idling steps by 0, not by the whole idle gap.
        lastFrame = null;
        CompositionTarget.Rendering += OnRendering;
    }

    private void StopClock()
    {
        if (!ticking) return;
        ticking = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (scene == null) { StopClock(); return; }
        var now = e is RenderingEventArgs re ? re.RenderingTime : clock.Elapsed;
        // Rendering can fire more than once for the same frame time; repeats are skipped.
        if (lastFrame == now) return;
        // Clamped to 0..0.1 s, so a 2 s stall advances animations by only 0.1 s and a backwards
        // time steps by 0.
        var dt = lastFrame is { } last
            ? Math.Clamp((now - last).TotalSeconds, 0, 0.1)
            : 0;
        lastFrame = now;

        bool changed = scene.Step(dt);
        RenderNow();

        // Keep ticking while the scene is still changing, and while the
        // dots are showing; otherwise go idle until the next scene
        // change restarts the clock.
        if (!changed && !DotsShowing()) StopClock();
    }

    private bool DotsShowing()
    {
        var s = scene;
        // Under reduced motion the dots don't animate, so they never keep the clock running.
        if (s == null || s.ReduceMotion) return false;
        return s.Layers.Any(l => l.Spec?.Mark is PillMark.Dots && l.Opacity.Value > 0.001)
            && s.Opacity.Value > 0;
    }

    public void RenderNow()
    {
        var s = scene;
        if (s == null) return;

        var origin = s.Window.Origin;
        // Scene rects are offset by the window origin. Negative sizes clamp to 0 because a WPF
        // Rect rejects a negative width or height.
        Rect Local(PillRect r) => new(
            r.X - origin.X, r.Y - origin.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));

        ghosts.Opacity = s.GhostsOpacity.Value;
        using (var dc = ghosts.RenderOpen())
        {
            if (s.GhostsOpacity.Value > 0.001)
                foreach (var g in s.Ghosts)
                    PillPaint.Ghost(dc, Local(g.Target.Frame), g.Hot.Value);
        }

        bubble.Opacity = s.BubbleOpacity.Value;
        using (var dc = bubble.RenderOpen())
        {
            if (s.Bubble is { } b && s.BubbleOpacity.Value > 0.001)
            {
                // rest is the share of the slide still to go. With Slide.Dx 12 and BubbleSlide
                // 0.25, the bubble sits 9 px off its frame.
                double rest = 1 - s.BubbleSlide.Value;
                PillPaint.Bubble(dc, Local(b.Frame.Offset(b.Slide.Dx * rest, b.Slide.Dy * rest)),
                    b.Lead, b.Key);
            }
        }

        // A 3/255 black fill is practically invisible but not empty, so the hit area is still
        // drawn and takes the pointer.
        using (var dc = pad.RenderOpen())
            if (s.HitArea is { } h && s.Opacity.Value > 0)
                dc.DrawRectangle(PillPaint.Brush(new PillRgba(0, 0, 0, 3 / 255.0)), null, Local(h));

        var f = Local(s.Frame);
        double sc = s.Scale.Value;
        // Scaling is about the frame's centre, so the pill grows in place. A frame at (10,20)
        // sized 100x40 scales about (60,40).
        var st = new ScaleTransform(sc, sc, f.X + f.Width / 2, f.Y + f.Height / 2);
        st.Freeze();
        shape.Transform = st;
        shape.Opacity = s.Opacity.Value;

        bool visibleNow = s.Opacity.Value > 0.001 && f.Width > 0 && f.Height > 0;

        // Lift pass: a duplicated capsule whose only mark is the lift
        // shadow; the solid fill pass drawn over it covers its interior,
        // so the edge and the state content stay crisp.
        lift.Opacity = s.Lift.Value;
        using (var dc = lift.RenderOpen())
        {
            if (visibleNow && s.Lift.Value > 0.001)
                PillPaint.Capsule(dc, PillPaint.Brush(PillPalette.Background), null, f);
        }

        using (var dc = fill.RenderOpen())
        {
            if (visibleNow)
                PillPaint.Capsule(dc, PillPaint.Brush(PillPalette.Background), null, f);
        }

        // The clip keeps state content inside the rounded ends. It is cleared when there is
        // nothing to show.
        content.Clip = visibleNow ? PillPaint.CapsuleGeometry(f) : null;
        using (var dc = content.RenderOpen())
        {
            if (visibleNow)
            {
                // Stopwatch time rather than scene time, so looping content keeps a steady phase
                // across frames.
                double now = clock.Elapsed.TotalSeconds;
                foreach (var layer in s.Layers)
                {
                    double o = layer.Opacity.Value;
                    // The skip happens before PushOpacity, so every push below is matched by the
                    // Pop.
                    if (o <= 0.001) continue;
                    // Every layer is laid out from the pill's frame and
                    // alignment, so states cross-fade in place.
                    var lf = Local(PillGeometry.ContentFrame(layer.Kind.Size, s.Frame, s.Align));
                    dc.PushOpacity(o);
                    switch (layer.Kind)
                    {
                        case PillLayerKind.State state:
                            // Animate only when Live: without the clock nothing would redraw the
                            // moving frames.
                            PillPaint.Content(dc, state.Spec, lf, s.Levels, now,
                                !s.ReduceMotion && Live, s.StopPressed);
                            break;
                        case PillLayerKind.Mic:
                            // The mic glyph, tinted by the hot mix.
                            PillPaint.Mic(dc, lf, s.MicHotMix.Value);
                            break;
                    }
                    dc.Pop();
                }
            }
        }

        // Drawn last, so the 1 px edge sits over the fill and the content.
        using (var dc = edge.RenderOpen())
            if (visibleNow) PillPaint.Edge(dc, f, PillPalette.Edge, 1);
    }
}
