namespace Selnerex.Pill;

/// <summary>
/// Pure plan for one change to the pill: a list of steps the surface plays at their own offsets.
/// </summary>
public static class PillTimeline
{
    /// <summary>How long the drop plays before the panel grows from it.</summary>
    public const double DropHold = 0.18;

    /// <summary>How long the collapse plays before the shape settles into its resting stage.</summary>
    public const double CollapseHold = 0.22;

    /// <summary>Delay before content shows after the pill grows.</summary>
    public const double ContentAfterGrow = 0.22;

    /// <summary>Delay before content shows after a change between two pill sizes.</summary>
    public const double ContentAfterChange = 0.06;

    /// <summary>Delay before hover content shows.</summary>
    public const double HoverContentDelay = 0.04;

    /// <summary>The dwell the pointer needs for a shortcut hint.</summary>
    public const double HoverDwell = 0.12;

    /// <summary>How long after the pointer leaves before the hint stands down.</summary>
    public const double HoverGrace = 0.2;

    /// <summary>Where the bubble begins to surface: a short dwell rather than instantly.</summary>
    public const double BubbleDelay = 0.08;

    /// <summary>
    /// The starting stage sets the shape of the plan. From None, the drop fades in and the panel
    /// grows after DropHold (0.18 s). From Pill or Collapsing, a single morph plays. Any other
    /// stage drops without fading before growing.
    /// </summary>
    public static IReadOnlyList<PillStep> Show(double width, PillStage from, bool reduceMotion)
    {
        var to = PillStage.Pill(width);
        if (reduceMotion)
        {
            // No spring to ride: cut to the finished pill with its content already in place.
            return new PillStep[] { new(0, to, null, Content: new PillStepContent.State(0)) };
        }
        // This fade applies only when starting from None. The None branch then clears it on this
        // step, because the drop step already fades in.
        var opening = new PillStep(0, to, PillMetrics.Morph, Fade: from.Kind is PillStageKind.None ? PillFade.FadeIn : null,
                                   Content: new PillStepContent.State(ContentAfterGrow));
        return from.Kind switch
        {
            // From nothing the drop fades in first, then the panel grows from it.
            PillStageKind.None => new PillStep[]
            {
                new(0, PillStage.Drop, PillMetrics.Drop, Fade: PillFade.FadeIn, ScaleSpring: PillMetrics.Drop, Content: PillStepContent.Out),
                opening with { At = DropHold, Fade = null },
            },
            // From an open or collapsing pill there is nothing to drop: it morphs straight to the new size.
            PillStageKind.Pill or PillStageKind.Collapsing => new[] { opening },
            _ => new PillStep[]
            {
                new(0, PillStage.Drop, PillMetrics.Drop, Content: PillStepContent.Out),
                opening with { At = DropHold },
            },
        };
    }

    /// <summary>
    /// Transition between two pill widths: growing rides the morph spring, shrinking the collapse spring.
    /// </summary>
    public static IReadOnlyList<PillStep> Change(double oldWidth, double newWidth, bool reduceMotion)
    {
        // With reduced motion, nothing springs: the new width and its content appear immediately.
        if (reduceMotion) return new PillStep[] { new(0, PillStage.Pill(newWidth), null, Content: new PillStepContent.State(0)) };
        // Equal widths give no spring, so the step lands at once and Duration counts no settling
        // for it.
        var motion = newWidth > oldWidth ? PillMetrics.Morph : newWidth < oldWidth ? PillMetrics.Collapse : (PillSpring?)null;
        return new PillStep[] { new(0, PillStage.Pill(newWidth), motion, Content: new PillStepContent.State(ContentAfterChange)) };
    }

    /// <summary>
    /// The content leaves and the shape shrinks to the drop first. After CollapseHold (0.22 s), it
    /// either rests as the bar or shrinks to 0.6 scale and fades to nothing.
    /// </summary>
    public static IReadOnlyList<PillStep> Hide(bool idleBar, bool reduceMotion)
    {
        if (reduceMotion)
        {
            // No fade plays here, so opacity must match the stage: 1 for the bar and 0 for none.
            return new PillStep[] { new(0, idleBar ? PillStage.Bar : PillStage.None, null, Opacity: idleBar ? 1 : 0, Content: PillStepContent.Out) };
        }
        var collapse = new PillStep(0, PillStage.Drop, PillMetrics.Collapse, Content: PillStepContent.Out);
        // Leaving all the way, the plate shrinks and fades; with the idle bar on it settles into the bar instead.
        var settle = idleBar
             ? new PillStep(CollapseHold, PillStage.Bar, PillMetrics.Collapse)
             : new PillStep(CollapseHold, PillStage.None, PillMetrics.Collapse, 0, PillFade.FadeOut, Scale: PillGeometry.GoneScale, ScaleSpring: PillMetrics.Collapse);
        return new[] { collapse, settle };
    }

    /// <summary>Pointer entered the surface: grow to the hover stage, with content after a short delay.</summary>
    public static IReadOnlyList<PillStep> HoverIn(bool reduceMotion) => new PillStep[]
    {
        new(0, PillStage.Hover, reduceMotion ? null : PillMetrics.Morph, Content: new PillStepContent.Hover(reduceMotion ? 0 : HoverContentDelay)),
    };

    /// <summary>
    /// This always lands on Bar, whatever stage the hover started from.
    /// </summary>
    public static IReadOnlyList<PillStep> HoverOut(bool reduceMotion) =>
        new PillStep[] { new(0, PillStage.Bar, reduceMotion ? null : PillMetrics.Collapse, Content: PillStepContent.Out) };

    /// <summary>Idle bar on or off: on fades the bar in, off shrinks and fades it away.</summary>
    public static IReadOnlyList<PillStep> IdleBar(bool on, bool reduceMotion)
    {
        if (reduceMotion)
        {
            // Turning the bar on keeps the current content, and turning it off clears it.
            return new PillStep[] { new(0, on ? PillStage.Bar : PillStage.None, null, Opacity: on ? 1 : 0, Content: on ? PillStepContent.Keep : PillStepContent.Out) };
        }
        // Turning the bar off matches Hide's final exit: the collapse spring, fading out, at 0.6
        // scale.
        return on
             ? new PillStep[] { new(0, PillStage.Bar, PillMetrics.Collapse, Fade: PillFade.FadeIn, ScaleSpring: PillMetrics.Collapse) }
             : new PillStep[] { new(0, PillStage.None, PillMetrics.Collapse, 0, PillFade.FadeOut, PillGeometry.GoneScale, PillMetrics.Collapse, PillStepContent.Out) };
    }

    /// <summary>
    /// Time at which a plan has come to rest — each step runs for its own spring's settling time, or an
    /// eased fade's length, after it starts.
    /// </summary>
    public static double Duration(IEnumerable<PillStep> steps)
    {
        var end = 0.0;
        // This deconstruction follows PillStep's parameter order, so reordering the record would
        // silently shift these fields. Content delays and Opacity are not counted.
        foreach (var (at, _, spring, _, fade, _, scaleSpring, _) in steps)
        {
            var settling = 0.0;
            if (spring is { } motion) settling = Math.Max(settling, PillSpringMath.SettleTime(motion));
            if (scaleSpring is { } scaleMotion) settling = Math.Max(settling, PillSpringMath.SettleTime(scaleMotion));
            // An eased fade has no spring to settle over: it plays over its own short duration.
            var fading = fade == PillFade.FadeIn ? PillMetrics.FadeIn : fade == PillFade.FadeOut ? PillMetrics.FadeOut : 0;
            // Example: a Hide settle step at 0.22 with a spring settling in 0.35 s ends at 0.57.
            // An empty plan gives 0.
            end = Math.Max(end, at + Math.Max(fading, settling));
        }
        return end;
    }
}
