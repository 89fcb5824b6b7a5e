namespace Selnerex.Pill;

/// <summary>
/// One animated number of the scene: where it is, where it is headed, and the animation taking it
/// there. <see cref="Step"/> advances it by a frame's time.
/// </summary>
internal sealed class PillChannel(double value, double epsilon)
{
    private PillAnim? anim;
    private double from;
    private double elapsed;

    public double Value { get; private set; } = value;
    public double Target { get; private set; } = value;
    public bool IsAnimating => anim is not null;

    /// <summary>Heads for a new target from the current value; a null animation snaps there.</summary>
    public void To(double target, PillAnim? anim)
    {
        if (anim is null || target == Value)
        {
            Set(target);
            return;
        }
        Target = target;
        from = Value;
        elapsed = 0;
        this.anim = anim;
    }

    /// <summary>Jumps to a value and stops any animation.</summary>
    public void Set(double value)
    {
        Value = Target = value;
        anim = null;
    }

    /// <summary>Moves the value and the target together, so a running animation keeps its course.</summary>
    public void Shift(double delta)
    {
        Value += delta;
        Target += delta;
        from += delta;
    }

    /// <returns>True while the value is still moving.</returns>
    public bool Step(double dt)
    {
        if (anim is null) return false;
        elapsed += dt;
        var (delay, progress, done) = anim switch
        {
            PillAnim.Fade f => Eased(f.Delay, f.Kind == PillFade.FadeIn ? PillMetrics.FadeIn : PillMetrics.FadeOut, PillMetrics.Ease),
            PillAnim.Spring s => Sprung(s),
            _ => Eased(0, PillMetrics.ColourDuration, PillMetrics.ColourEase),
        };
        // Still waiting out its delay: the value holds, but the channel counts as moving.
        if (elapsed < delay) return true;
        if (done)
        {
            Set(Target);
            return true;
        }
        Value = from + (Target - from) * progress;
        return true;

        (double, double, bool) Eased(double wait, double duration, PillCurve curve)
        {
            var t = (elapsed - wait) / duration;
            return (wait, curve.Evaluate(t), t >= 1);
        }

        (double, double, bool) Sprung(PillAnim.Spring s)
        {
            var t = elapsed - s.Delay;
            var (position, velocity) = PillSpringMath.State(s.Motion, Math.Max(0, t));
            var travel = Target - from;
            // Settled once the spring's own settling time has passed, or once it is within epsilon
            // of the target and moves less than epsilon in this frame.
            var near = Math.Abs(travel * (1 - position)) < epsilon && Math.Abs(travel * velocity * dt) < epsilon;
            return (s.Delay, position, t >= PillSpringMath.SettleTime(s.Motion) || near && t > 0);
        }
    }
}
