/*
 * Platform-neutral geometry value types: points, vectors, sizes and rects in Y-down layout
 * coordinates. Points move by vectors, and rects are built from an origin and size or from edges,
 * then intersected, hit-tested, inflated, offset or scaled.
 */
namespace Selnerex.Pill;

/// <summary>A position in layout coordinates.</summary>
public readonly record struct PillPoint(double X, double Y)
{
    /// <summary>
    /// A vector shifts a point, so (10,5) plus (3,-2) gives (13,3).
    /// </summary>
    public static PillPoint operator +(PillPoint p, PillVector v) => new(p.X + v.Dx, p.Y + v.Dy);
    public static PillPoint operator -(PillPoint p, PillVector v) => new(p.X - v.Dx, p.Y - v.Dy);

    /// <summary>
    /// Euclidean distance, so (0,0) to (3,4) is 5.
    /// </summary>
    public double DistanceTo(PillPoint other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

public readonly record struct PillVector(double Dx, double Dy)
{
    public static readonly PillVector Zero = new(0, 0);
}

public readonly record struct PillSize(double Width, double Height);

/// <summary>
/// Platform-neutral rect. No System.Windows.Rect, no antialiasing helpers, no DispatcherObject.
/// Coordinates are upper-left/Y-down.
/// </summary>
public readonly record struct PillRect(double X, double Y, double Width, double Height)
{
    public PillRect(PillPoint origin, PillSize size) : this(origin.X, origin.Y, size.Width, size.Height) { }

    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public PillPoint Center => new(MidX, MidY);
    public PillPoint Origin => new(X, Y);
    public PillSize Size => new(Width, Height);

    /// <summary>
    /// A zero or negative width or height counts as empty, so Empty is empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Reversed edges give a negative size, which IsEmpty reports as empty.
    /// </summary>
    public static PillRect FromLtrb(double left, double top, double right, double bottom)
        => new(left, top, right - left, bottom - top);

    /// <returns>Null when the rects do not overlap (touching edges do not count).</returns>
    public PillRect? Intersect(PillRect other)
    {
        var l = Math.Max(Left, other.Left);
        var t = Math.Max(Top, other.Top);
        var r = Math.Min(Right, other.Right);
        var b = Math.Min(Bottom, other.Bottom);
        // (0,0,10,10) and (5,5,10,10) give (5,5,5,5), while (0,0,10,10) and (10,0,5,5) give r
        // equal to l, so null.
        return r > l && b > t ? FromLtrb(l, t, r, b) : null;
    }

    /// <summary>
    /// Left and top edges are inside and right and bottom edges are not, so two adjacent rects
    /// never both contain one point.
    /// </summary>
    public bool Contains(PillPoint p) => p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom;
    /// <summary>
    /// Each side moves out by dx or dy, so width grows by 2*dx, and negative values shrink the
    /// rect.
    /// </summary>
    public PillRect Inflate(double dx, double dy) => new(X - dx, Y - dy, Width + 2 * dx, Height + 2 * dy);
    public PillRect Offset(double dx, double dy) => new(X + dx, Y + dy, Width, Height);

    /// <summary>Scales geometry down, e.g. pixels to DIPs.</summary>
    public PillRect Divide(double scale) => new(X / scale, Y / scale, Width / scale, Height / scale);
    public PillRect Multiply(double scale) => new(X * scale, Y * scale, Width * scale, Height * scale);

    public static readonly PillRect Empty = new(0, 0, 0, 0);
}
