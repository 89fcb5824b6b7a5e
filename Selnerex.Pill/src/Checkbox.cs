namespace Selnerex.Pill;

/// <summary>The eight resting spots around a screen's work area.</summary>
public enum PillSpot
{
    /// <summary>
    /// Declaration order is not snap order. Use PillSpots.All for ordering.
    /// </summary>
    TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left,
}

public enum PillRow { Top, Middle, Bottom }
public enum PillColumn { Left, Center, Right }

/// <summary>
/// The resting spots in snap order, and the row and column each one sits in.
/// </summary>
public static class PillSpots
{
    /// <summary>Snap and ghost order: clockwise from the top edge.</summary>
    public static readonly PillSpot[] All =
    {
        PillSpot.Top,
        PillSpot.TopRight,
        PillSpot.Right,
        PillSpot.BottomRight,
        PillSpot.Bottom,
        PillSpot.BottomLeft,
        PillSpot.Left,
        PillSpot.TopLeft,
    };

    /// <summary>The spot used until one has been chosen.</summary>
    public static readonly PillSpot Default = PillSpot.Top;

    /// <summary>
    /// Left and Right, and any other value, fall into the middle row. IsSide depends on this.
    /// </summary>
    public static PillRow Row(PillSpot spot) => spot switch
    {
        PillSpot.TopLeft or PillSpot.Top or PillSpot.TopRight => PillRow.Top,
        PillSpot.BottomLeft or PillSpot.Bottom or PillSpot.BottomRight => PillRow.Bottom,
        _ => PillRow.Middle,
    };

    /// <summary>
    /// Top and Bottom fall into the centre column, which is what centres them horizontally at rest.
    /// </summary>
    public static PillColumn Column(PillSpot spot) => spot switch
    {
        PillSpot.TopLeft or PillSpot.Left or PillSpot.BottomLeft => PillColumn.Left,
        PillSpot.TopRight or PillSpot.Right or PillSpot.BottomRight => PillColumn.Right,
        _ => PillColumn.Center,
    };
}
