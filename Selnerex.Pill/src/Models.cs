using System;

namespace Selnerex.Pill;

/// <summary>The glyph a pill shows beside its content.</summary>
public abstract record PillMark
{
    /// <summary>
    /// A private constructor means only the nested records can derive, which closes the set of
    /// marks.
    /// </summary>
    private PillMark()
    {
    }

    public sealed record Bars : PillMark;
    public sealed record Dots : PillMark;
    public sealed record Check : PillMark;
    public sealed record Recording : PillMark;
    public sealed record Symbol(PillSymbol Glyph, PillTone Tone) : PillMark;
}

// Older forms of types that PillTypes.cs, PillPoint.cs, PillMath.cs, PillScreen.Placement.cs, PillStage.cs and
// PillShapeTarget.cs hold in full; they stay out of the build, PillMark above is built.
#if PILL_OLDER_FORMS
public enum PillSymbol { Warning, Lock, Key, MagicWand }
public enum PillTone { Neutral, Warning, Accent, Error, Success }

public readonly record struct PillSize(double Width, double Height);

/// <summary>Top-left rectangle in screen points.</summary>
public readonly record struct PillRect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Right => X + Width;
    public double Top => Y;
    public double Bottom => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public PillPoint Center => new(MidX, MidY);

    /// <summary>
    /// Grows both sides, so the width gains 2 × dx. Negative values shrink it.
    /// </summary>
    public PillRect Inflate(double dx, double dy) =>
        new(X - dx, Y - dy, Width + dx * 2, Height + dy * 2);
}

/// <summary>Points on screen, matching the geometry math.</summary>
public readonly record struct PillPoint(double X, double Y)
{
    public double DistanceTo(PillPoint other) =>
        Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
}

public readonly record struct PillVector(double X, double Y);

/// <summary>Snapping to whole points.</summary>
public static class PillMath
{
    /// <summary>Round to the nearest whole point. A half (0.5) rounds up.</summary>
    public static double Round(double value) => Math.Floor(value + 0.5);
}

/// <summary>The screen a pill is positioned against.</summary>
/// <remarks>
/// Top-left origin: work area and full frame in screen points.
/// </remarks>
public readonly record struct PillScreen(
    string DisplayId,
    PillRect WorkArea,
    PillRect Frame,
    double TopLeftCornerRadius,
    double TopRightCornerRadius);

/// <summary>A pill stage and, for content-sized stages, its width.</summary>
public readonly record struct PillStage(PillStageKind Kind, double Width)
{
    /// <summary>
    /// SizeOf maps None to DropSize, so its width is ignored.
    /// </summary>
    public static readonly PillStage None = new(PillStageKind.None, 0);
    /// <summary>
    /// Hover sizing comes from the spot, so this width is ignored too.
    /// </summary>
    public static readonly PillStage Hover = new(PillStageKind.Hover, 0);
}

/// <summary>
/// A resting frame the pill moves toward. Size alone is not a target:
/// the side rests turn the shape, so the target carries a full frame.
/// </summary>
public readonly record struct PillShapeTarget(PillRect Frame)
{
    /// <summary>
    /// Always derived from the frame, so the two cannot disagree.
    /// </summary>
    public PillSize Size => new(Frame.Width, Frame.Height);
}
#endif
