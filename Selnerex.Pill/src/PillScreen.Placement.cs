/*
 * Describes monitors in physical pixels, with a scale factor for converting to device-independent
 * units, and picks which screen a pointer, rectangle or saved id belongs to. A pointer is resolved
 * by strict containment, then by a one-unit margin, then by the first screen, and finally by a
 * fixed fallback when the list is empty.
 */
namespace Selnerex.Pill;

public sealed record PillScreen(string Id, PillRect PhysicalFrame, PillRect PhysicalWorkArea, double Scale)
{
    public static readonly PillScreen Fallback = new("", new PillRect(0, 0, 1440, 900), new PillRect(0, 0, 1440, 900), 1);

    public PillRect Frame => PhysicalFrame.Divide(Scale);
    public PillRect WorkArea => PhysicalWorkArea.Divide(Scale);

    public PillPoint ToDip(PillPoint physical) => new(physical.X / Scale, physical.Y / Scale);

    public PillRect ToPhysical(PillRect dip)
    {
        var left = PillMath.Round(dip.Left * Scale);
        var top = PillMath.Round(dip.Top * Scale);
        var right = PillMath.Round(dip.Right * Scale);
        var bottom = PillMath.Round(dip.Bottom * Scale);
        // Math.Max stops rounding from collapsing the rectangle: if right and left both round to
        // 10, right becomes 11, so the result is at least one pixel wide and tall.
        return PillRect.FromLtrb(left, top, Math.Max(right, left + 1), Math.Max(bottom, top + 1));
    }

    public bool ContainsPhysical(PillPoint p) => PhysicalFrame.Contains(p);
}

public static class PillPlacement
{
    public static PillScreen? ScreenContaining(PillPoint pointer, IReadOnlyList<PillScreen> screens) =>
        screens.FirstOrDefault(s => s.ContainsPhysical(pointer))
            ?? screens.FirstOrDefault(s => s.PhysicalFrame.Inflate(1, 1).Contains(pointer));

    public static PillScreen PointerScreen(PillPoint pointer, IReadOnlyList<PillScreen> screens) =>
        ScreenContaining(pointer, screens) ?? (screens.Count > 0 ? screens[0] : PillScreen.Fallback);

    /// <summary>Match by exact work area or frame in px first, then by the largest frame intersection.</summary>
    public static PillScreen? ScreenMatching(PillRect physicalArea, IReadOnlyList<PillScreen> screens)
    {
        var exact = screens.FirstOrDefault(s => s.PhysicalWorkArea == physicalArea || s.PhysicalFrame == physicalArea);
        if (exact is not null) return exact;

        PillScreen? best = null;
        double bestArea = 0;
        foreach (var screen in screens)
        {
            if (screen.PhysicalFrame.Intersect(physicalArea) is { } overlap)
            {
                var area = overlap.Width * overlap.Height;
                // The strict comparison keeps the earlier screen on ties. Zero-area overlaps never
                // win, so the result is null when nothing overlaps.
                if (area > bestArea)
                {
                    best = screen;
                    bestArea = area;
                }
            }
        }

        return best;
    }

    public static PillScreen AfterScreensChange(string? id, PillPoint pointer, IReadOnlyList<PillScreen> screens) =>
        (id is not null ? screens.FirstOrDefault(s => s.Id == id) : null) ?? PointerScreen(pointer, screens);
}
