using System;

namespace Selnerex.Pill;

/// <summary>
/// A damped spring. <see cref="Response"/> is the undamped period in seconds and
/// <see cref="DampingFraction"/> the damping as a fraction of critical damping.
/// </summary>
public readonly record struct PillSpring(double Response, double DampingFraction)
{
    /// <summary>
    /// For Response 0.32 and DampingFraction 0.86: stiffness (2π/0.32)² ≈ 385.5, damping
    /// 4π·0.86/0.32 ≈ 33.8. A zero Response gives infinities.
    /// </summary>
    public double Stiffness => Math.Pow(2 * Math.PI / Response, 2);
    public double Damping => 4 * Math.PI * DampingFraction / Response;
}

/// <summary>
/// A unit cubic Bezier timing curve in <c>timingFunction</c> form: control
/// points P1 (<paramref name="X1"/>, <paramref name="Y1"/>) and
/// P2 (<paramref name="X2"/>, <paramref name="Y2"/>), with the start and end
/// fixed at (0,0) and (1,1).
/// </summary>
public readonly record struct PillCurve(double X1, double Y1, double X2, double Y2)
{
    /// <summary>Maps elapsed progress <paramref name="t"/> (0–1) to eased progress.</summary>
    public double Evaluate(double t)
    {
        // Inputs outside 0–1 clamp, so the endpoints are exact and nothing extrapolates.
        if (t <= 0) return 0;
        if (t >= 1) return 1;

        // Solve x(s) == t for s. x is monotonic, so Newton's method converges
        // quickly; fall back to bisection if it stalls near a flat section.
        var s = t;
        for (var i = 0; i < 8; i++)
        {
            var error = Bezier(s, X1, X2) - t;
            if (Math.Abs(error) < 1e-6) return Bezier(s, Y1, Y2);
            var slope = Derivative(s, X1, X2);
            // A near-zero slope would make the Newton step explode.
            if (Math.Abs(slope) < 1e-6) break;
            s -= error / slope;
        }

        // Bisection restarts from s = t over the full 0–1 bracket; 40 halvings narrow it far below
        // the tolerance.
        double low = 0, high = 1;
        s = t;
        for (var i = 0; i < 40; i++)
        {
            var x = Bezier(s, X1, X2);
            if (Math.Abs(x - t) < 1e-7) break;
            if (x < t) low = s; else high = s;
            s = (low + high) / 2;
        }
        return Bezier(s, Y1, Y2);
    }

    private static double Bezier(double s, double p1, double p2)
    {
        var c = 1 - s;
        // P0 is 0 and P3 is 1. For s = 0.5, p1 = 0.23, p2 = 0.32: 0.08625 + 0.12 + 0.125 =
        // 0.33125.
        return 3 * c * c * s * p1 + 3 * c * s * s * p2 + s * s * s;
    }

    private static double Derivative(double s, double p1, double p2)
    {
        var c = 1 - s;
        return 3 * c * c * p1 + 6 * c * s * (p2 - p1) + 3 * s * s * (1 - p2);
    }
}

/// <summary>
/// The pill's motion constants, kept in one file so a retune lands everywhere.
/// </summary>
public static class PillMetrics
{
    /// <summary>Enter fade duration in seconds.</summary>
    public const double FadeIn = 0.14;

    /// <summary>Exit: a touch quicker than the enter so the pill never lingers.</summary>
    public const double FadeOut = 0.11;

    /// <summary>Duration of a colour change in seconds.</summary>
    public const double ColourDuration = 0.16;

    /// <summary>
    /// Both control Ys are 1, so y(s) = 1 − (1 − s)³: fast start, never past 1.
    /// </summary>
    public static readonly PillCurve Ease = new(0.23, 1.0, 0.32, 1.0);

    public static readonly PillCurve ColourEase = new(0.20, 0.8, 0.20, 1.0);
    /// <summary>
    /// Distance above the bottom edge. Larger than <see cref="TopGap"/>.
    /// </summary>
    public const double BottomGap = 24;

    /// <summary>Distance down from the top edge.</summary>
    public const double TopGap = 12;

    public const double SideGap = 24;

    public const double SideSpotGap = 8;

    /// <summary>
    /// How long, in seconds, the pill stays out of the way when you dismiss it.
    /// </summary>
    public const double IdleHiddenFor = 3600;

    /// <summary>
    /// Fractions below 1 overshoot; Collapse at 1.0 is critically damped and settles without
    /// overshoot.
    /// </summary>
    public static readonly PillSpring Morph = new(0.32, 0.86);
    public static readonly PillSpring Collapse = new(0.24, 1.0);
    public static readonly PillSpring Drop = new(0.28, 0.7);

    /// <summary>An underdamped, overshooting spring.</summary>
    public static readonly PillSpring Snap = new(0.36, 0.78);

    public static readonly PillSpring Lift = new(0.22, 0.9);
}
