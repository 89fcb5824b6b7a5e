using System.Collections.Concurrent;

namespace Selnerex.Pill;

/// <summary>Spring motion as the fraction of the way from the current state (0) to the target (1).</summary>
public static class PillSpringMath
{
    /// <summary>Position and velocity at elapsed time <paramref name="t"/> seconds; the position can overshoot slightly past 1 and back.</summary>
    public static (double Position, double Velocity) State(PillSpring spring, double t)
    {
        // Response is the undamped period in seconds; 0.5 gives an omega of about 12.57 rad/s.
        var omega = 2 * Math.PI / spring.Response;
        var zeta = spring.DampingFraction;
        // Below 1, the spring oscillates around the target; at exactly 1 it is critically damped;
        // above 1 it creeps in without overshoot. All three start at rest from 0.
        if (zeta < 1)
        {
            var wd = omega * Math.Sqrt(1 - zeta * zeta);
            var decay = Math.Exp(-zeta * omega * t);
            return (1 - decay * (Math.Cos(wd * t) + zeta * omega / wd * Math.Sin(wd * t)), decay * omega * omega / wd * Math.Sin(wd * t));
        }
        if (zeta == 1)
        {
            var decay = Math.Exp(-omega * t);
            return (1 - decay * (1 + omega * t), omega * omega * t * decay);
        }
        var root = Math.Sqrt(zeta * zeta - 1);
        var r1 = -omega * (zeta - root);
        var r2 = -omega * (zeta + root);
        var e1 = Math.Exp(r1 * t);
        var e2 = Math.Exp(r2 * t);
        return (1 + (r2 * e1 - r1 * e2) / (r1 - r2), r1 * r2 * (e1 - e2) / (r1 - r2));
    }

    /// <summary>
    /// The concurrent dictionary allows shared use across threads. GetOrAdd may compute the same
    /// spring twice in a race, but both results are equal.
    /// </summary>
    static readonly ConcurrentDictionary<PillSpring, double> Settled = new();

    /// <summary>Time at which the spring has come to rest: essentially on target and essentially stopped. Cached per spring.</summary>
    public static double SettleTime(PillSpring spring) => Settled.GetOrAdd(spring, ComputeSettleTime);

    static double ComputeSettleTime(PillSpring spring)
    {
        // Last sample that has NOT settled, found by scanning: a spring can pass in and out of "settled",
        // so the first sample to pass is not necessarily a rest point.
        var last = 0;
        // Samples are taken every millisecond up to 3 s. A last unsettled sample at 347 ms rounds
        // to 0.35 s, and a spring still unsettled at 3 s gives 3.01 s.
        for (var ms = 0; ms <= 3000; ms++)
        {
            var (position, velocity) = State(spring, ms / 1000.0);
            // Settled means within 0.1% of the target and moving slower than 5% of the travel per
            // second.
            if (Math.Abs(1 - position) >= 0.001 || Math.Abs(velocity) >= 0.05) last = ms;
        }
        // Rounded up to ten milliseconds.
        return ((last + 1 + 9) / 10 * 10) / 1000.0;
    }

    /// <summary>
    /// The most the spring carries the pill past its target as a fraction of the way it was travelling (0.01 is 1%).
    /// </summary>
    public static double Overshoot(PillSpring spring)
    {
        var most = 0.0;
        // Only the first 2 s are checked. Springs that never pass 1 report 0.
        for (var ms = 0; ms <= 2000; ms++) most = Math.Max(most, State(spring, ms / 1000.0).Position - 1);
        return most;
    }
}
