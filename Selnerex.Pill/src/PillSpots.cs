namespace Selnerex.Pill;

/// <summary>
/// The eight spots around the pill, their row and column, and their short wire form.
/// </summary>
public static class PillSpots
{
    /// <summary>
    /// The middle row has no center spot. Any value that is neither Top nor Middle falls to Bottom.
    /// </summary>
    public static PillRow Row(this PillSpot spot) => spot switch
    {
        PillSpot.TopLeft or PillSpot.TopCenter or PillSpot.TopRight => PillRow.Top,
        PillSpot.MiddleLeft or PillSpot.MiddleRight => PillRow.Middle,
        _ => PillRow.Bottom,
    };

    public static PillColumn Column(this PillSpot spot) => spot switch
    {
        PillSpot.TopLeft or PillSpot.MiddleLeft or PillSpot.BottomLeft => PillColumn.Left,
        PillSpot.TopCenter or PillSpot.BottomCenter => PillColumn.Center,
        _ => PillColumn.Right,
    };

    /// <summary>
    /// The order is row by row, top to bottom and left to right within each row: eight spots, with
    /// no middle center.
    /// </summary>
    public static readonly IReadOnlyList<PillSpot> All = new[]
    {
        PillSpot.TopLeft, PillSpot.TopCenter, PillSpot.TopRight,
        PillSpot.MiddleLeft, PillSpot.MiddleRight,
        PillSpot.BottomLeft, PillSpot.BottomCenter, PillSpot.BottomRight
    };

    /// <summary>The spot used when none is set.</summary>
    public const PillSpot Default = PillSpot.TopCenter;

    /// <summary>
    /// These codes are saved values. Renaming one makes FromWire return null for older saves, and
    /// any unnamed value is written as "br".
    /// </summary>
    public static string ToWire(this PillSpot spot) => spot switch
    {
        PillSpot.TopLeft => "tl",
        PillSpot.TopCenter => "tc",
        PillSpot.TopRight => "tr",
        PillSpot.MiddleLeft => "ml",
        PillSpot.MiddleRight => "mr",
        PillSpot.BottomLeft => "bl",
        PillSpot.BottomCenter => "bc",
        _ => "br",
    };

    /// <returns>The spot the wire form names, or null for anything unrecognised so the caller keeps its default.</returns>
    public static PillSpot? FromWire(string? value) => value switch
    {
        "tl" => PillSpot.TopLeft,
        "tc" => PillSpot.TopCenter,
        "tr" => PillSpot.TopRight,
        "ml" => PillSpot.MiddleLeft,
        "mr" => PillSpot.MiddleRight,
        "bl" => PillSpot.BottomLeft,
        "bc" => PillSpot.BottomCenter,
        "br" => PillSpot.BottomRight,
        _ => null,
    };
}
