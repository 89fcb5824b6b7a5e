/*
 * Rounding and clamping helpers for layout values.
 */
namespace Selnerex.Pill;

public static class PillMath
{
    /// <summary>Rounds half away from zero.</summary>
    public static double Round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);
    public static double Ceil(double v) => Math.Ceiling(v);
    /// <summary>
    /// If min exceeds max, the result is min for v below min and max otherwise.
    /// </summary>
    public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
}
