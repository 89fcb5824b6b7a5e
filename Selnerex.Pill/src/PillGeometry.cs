using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Pill;

/// <summary>Resting size and anchoring for every stage.</summary>
public static class PillGeometry
{
    public const double HitSlop = 8;
    public const double BoxMargin = 40;
    public const double DragThreshold = 3;
    /// <summary>
    /// Also the resting inset for non-side spots and the bottom row, so changing it moves resting
    /// frames as well as snapping.
    /// </summary>
    public const double MagnetHysteresis = 24;
    public const double LiftScale = 1.05;
    public const double GoneScale = 0.6;

    public static readonly PillSize BarSize = new(44, 10);
    public static readonly PillSize UprightBarSize = new(10, 44);
    public static readonly PillSize MicHoverSize = new(64, 44);
    public static readonly PillSize UprightHoverSize = new(44, 64);
    public static readonly PillSize DropSize = new(44, 44);

    /// <summary>How far past the work area a pill can be dragged before it pulls back.</summary>
    public static readonly PillSize DragOvershoot = new(40, 10);

    /// <summary>
    /// Home box height of a centred spot: the 44pt hover, 8pt of air and
    /// the 36pt bubble beside it.
    /// </summary>
    public static double CentreRestHeight => MicHoverSize.Height + PillBubbleMetrics.GapToPill + PillBubbleMetrics.Height;

    /// <summary>True for the vertical edges.</summary>
    public static bool IsSide(PillSpot spot) => PillSpots.Row(spot) == PillRow.Middle;

    /// <summary>Footprint of the hovered mic: wider than tall at the top or bottom.</summary>
    public static PillSize MicHover(bool upright) =>
        upright ? UprightHoverSize : MicHoverSize;

    /// <summary>Resting size of a stage.</summary>
    public static PillSize SizeOf(PillStage stage, bool upright = false) => stage.Kind switch
    {
        PillStageKind.None or PillStageKind.Drop => DropSize,
        PillStageKind.Bar => upright ? UprightBarSize : BarSize,
        PillStageKind.Hover => MicHover(upright),
        _ => new PillSize(stage.Width, MicHoverSize.Height),
    };

    /// <summary>Dock orientation resolved from a spot; side spots present the mic turned.</summary>
    public static PillSize SizeOf(PillStage stage, PillSpot spot) =>
        SizeOf(stage, IsSide(spot));

    /// <summary>Inset from a work area's edge at rest.</summary>
    /// <remarks>Side spots keep 8pt from their edge; every other spot keeps 24pt.</remarks>
    public static double SideGap(PillSpot spot) =>
        IsSide(spot) ? PillMetrics.SideSpotGap : PillGeometry.MagnetHysteresis;

    /// <summary>
    /// Columns inset by SideGap from the left or right edge, or centre. Rows sit 12pt below the
    /// top, 24pt above the bottom, or centre. Only x and y are rounded to whole points. Example: a
    /// 64pt hover at Top on a work area from 0 to 1440 gets x = 720 − 32 = 688.
    /// </summary>
    public static PillRect Anchored(PillSize size, PillSpot spot, PillRect v) => new(
        PillMath.Round(PillSpots.Column(spot) switch
        {
            PillColumn.Left => v.Left + SideGap(spot),
            PillColumn.Center => v.MidX - size.Width / 2,
            _ => v.Right - SideGap(spot) - size.Width,
        }),
        PillMath.Round(PillSpots.Row(spot) switch
        {
            PillRow.Middle => v.MidY - size.Height / 2,
            PillRow.Bottom => v.Bottom - PillGeometry.MagnetHysteresis - size.Height,
            _ => v.Top + PillMetrics.TopGap,
        }),
        size.Width, size.Height);

    /// <summary>Resting shape of a stage at a spot.</summary>
    public static PillShapeTarget Target(PillStage stage, PillSpot spot, PillScreen screen) =>
        new(Anchored(SizeOf(stage, spot), spot, screen.WorkArea));

    /// <summary>Any size, centred on its frame.</summary>
    public static PillShapeTarget Capsule(PillRect frame) => new(frame);

    /// <summary>
    /// The spot's wander box: a 420pt wide footprint at the spot, tall
    /// enough for the turned mic on a side and for the bubble at a centred
    /// spot, inflated by the box margin.
    /// </summary>
    public static PillRect HomeBox(PillSpot spot, PillScreen screen)
    {
        // Side spots use 64, centred spots 88 (44 + 8 + 36) to fit the bubble, and corner spots
        // 44.
        var height = IsSide(spot) ? UprightHoverSize.Height
            : PillSpots.Column(spot) == PillColumn.Center ? CentreRestHeight
                                      : MicHoverSize.Height;
        // Example for Top on a 1440-wide area at the origin: anchored at (510, 12), 420 × 88.
        // After the 40pt inflate it becomes (470, −28), 500 × 168. The box can reach past the work
        // area.
        var size = new PillSize(PillLayout.MaxWidth, height);
        return Anchored(size, spot, screen.WorkArea)
            .Inflate(PillGeometry.BoxMargin, PillGeometry.BoxMargin);
    }

    /// <summary>
    /// Where a stage's content sits inside its resting frame.
    /// Follows the same spot rule as resting anchoring; being dragged
    /// recentres the content.
    /// </summary>
    public static PillContentAlign ContentAlign(PillSpot spot, bool dragging)
    {
        // While dragging, content is always centred, whatever the spot.
        if (dragging) return PillContentAlign.Centered;
        var horizontal = PillSpots.Column(spot) switch
        {
            PillColumn.Left => PillContentAlign.H.Leading,
            PillColumn.Center => PillContentAlign.H.Center,
            _ => PillContentAlign.H.Trailing,
        };
        var vertical = PillSpots.Row(spot) switch
        {
            PillRow.Top => PillContentAlign.V.Top,
            PillRow.Middle => PillContentAlign.V.Center,
            _ => PillContentAlign.V.Bottom,
        };
        return new PillContentAlign(horizontal, vertical);
    }

    /// <summary>
    /// A child's frame inside the surface, given that surface's footprint.
    /// The child's own size wins: alignment only says where that size sits
    /// against the surface.
    /// </summary>
    public static PillRect ContentFrame(PillSize size, PillRect frame, PillContentAlign align)
    {
        // A child larger than the frame overflows on the side opposite its alignment. It overflows
        // both sides equally when centred.
        var x = align.Horizontal switch
        {
            PillContentAlign.H.Leading => frame.Left,
            PillContentAlign.H.Center => frame.MidX - size.Width / 2,
            _ => frame.Right - size.Width,
        };
        var y = align.Vertical switch
        {
            PillContentAlign.V.Top => frame.Top,
            PillContentAlign.V.Center => frame.MidY - size.Height / 2,
            _ => frame.Bottom - size.Height,
        };
        return new PillRect(x, y, size.Width, size.Height);
    }

    /// <summary>
    /// The Stop hit region, given where the pill's content sits: a 32pt
    /// square 6pt from the content's right edge, vertically centred.
    /// </summary>
    public static PillRect StopRect(PillRect content) =>
        new(
            content.Right - PillLayout.PadStop - PillLayout.StopHit,
            content.MidY - PillLayout.StopHit / 2,
            PillLayout.StopHit, PillLayout.StopHit);

    /// <summary>A frame grown by the hit slop on every side.</summary>
    public static PillRect HitRect(PillRect frame) => frame.Inflate(HitSlop, HitSlop);

    /// <summary>The hover shape at every spot, in snap order.</summary>
    public static IReadOnlyList<(PillSpot Spot, PillShapeTarget Target)> Ghosts(PillScreen screen) =>
        PillSpots.All.Select(s => (s, Target(PillStage.Hover, s, screen))).ToArray();

    /// <summary>
    /// The spot whose centre is nearest, except that the previous spot is
    /// kept until another one is nearer by more than the hysteresis.
    /// </summary>
    public static PillSpot? NearestSpot(
        PillPoint centre,
        IReadOnlyList<(PillSpot Spot, PillPoint Centre)> ghosts,
        PillSpot? previous,
        double hysteresis = MagnetHysteresis)
    {
        // No ghosts means no spot at all, not the default spot.
        if (ghosts.Count == 0) return null;
        var best = ghosts[0];
        for (var i = 1; i < ghosts.Count; i++)
        {
            // The comparison is strict, so a tie keeps the earlier ghost. Ghosts come in snap
            // order.
            if (ghosts[i].Centre.DistanceTo(centre) < best.Centre.DistanceTo(centre))
                best = ghosts[i];
        }
        // Example: the held spot is 100pt away and the best is 80pt away. Since 80 > 100 − 24, the
        // held spot stays. If the held spot isn't among the ghosts, the nearest wins.
        if (previous is { } held && held != best.Spot)
        {
            foreach (var ghost in ghosts)
            {
                if (ghost.Spot == held &&
                    best.Centre.DistanceTo(centre) > ghost.Centre.DistanceTo(centre) - hysteresis)
                    return held;
            }
        }
        return best.Spot;
    }

    /// <summary>Keeps a dragged centre within the screen plus the overshoot.</summary>
    public static PillPoint ClampDrag(PillPoint centre, PillSize size, PillRect screen)
    {
        var halfWidth = size.Width / 2;
        var halfHeight = size.Height / 2;
        // Example: a 64pt wide pill on a 1440pt screen keeps its centre within −8 to 1448.
        var minX = screen.Left - DragOvershoot.Width + halfWidth;
        var maxX = screen.Right + DragOvershoot.Width - halfWidth;
        var minY = screen.Top - DragOvershoot.Height + halfHeight;
        var maxY = screen.Bottom + DragOvershoot.Height - halfHeight;
        return new PillPoint(
            Math.Min(Math.Max(centre.X, minX), Math.Max(minX, maxX)),
            Math.Min(Math.Max(centre.Y, minY), Math.Max(minY, maxY)));
    }

    public static PillPoint MicCentre(PillRect hover) => hover.Center;

    /// <summary>True within 16pt of the mic's centre.</summary>
    public static bool IsOnMic(PillPoint point, PillRect hover) =>
        point.DistanceTo(MicCentre(hover)) <= 16;

    /// <summary>Width of a hint bubble holding a lead text and a key caption.</summary>
    public static double BubbleWidth(string lead, string key, IPillTextMeasurer measure) =>
        Math.Ceiling(28
            + measure.Width(lead, PillLayout.TextSize, PillLayout.DetailWeight, false)
            + PillBubbleMetrics.Gap + 12
            + measure.Width(key, PillBubbleMetrics.KeySize, PillLayout.TitleWeight, false));

    /// <summary>Which side of the pill its bubble opens on: away from the nearest edge.</summary>
    public static PillBubblePlacement BubblePlacement(PillSpot spot) => PillSpots.Column(spot) switch
    {
        PillColumn.Left => PillBubblePlacement.Right,
        PillColumn.Right => PillBubblePlacement.Left,
        _ => PillSpots.Row(spot) == PillRow.Top ? PillBubblePlacement.Below : PillBubblePlacement.Above,
    };

    /// <summary>The bubble's frame, 8pt clear of the hovered pill.</summary>
    public static PillRect BubbleFrame(PillRect hover, PillSpot spot, double width) => BubblePlacement(spot) switch
    {
        PillBubblePlacement.Above => new PillRect(
            PillMath.Round(hover.MidX - width / 2), hover.Top - PillBubbleMetrics.GapToPill - PillBubbleMetrics.Height, width, PillBubbleMetrics.Height),
        PillBubblePlacement.Below => new PillRect(
            PillMath.Round(hover.MidX - width / 2), hover.Bottom + PillBubbleMetrics.GapToPill, width, PillBubbleMetrics.Height),
        PillBubblePlacement.Right => new PillRect(
            hover.Right + PillBubbleMetrics.GapToPill, PillMath.Round(hover.MidY - 18), width, PillBubbleMetrics.Height),
        _ => new PillRect(
            hover.Left - PillBubbleMetrics.GapToPill - width, PillMath.Round(hover.MidY - 18), width, PillBubbleMetrics.Height),
    };

    /// <summary>The offset a bubble slides in from, toward the pill.</summary>
    public static PillVector BubbleSlide(PillSpot spot) => BubblePlacement(spot) switch
    {
        PillBubblePlacement.Above => new PillVector(0, PillBubbleMetrics.Slide),
        PillBubblePlacement.Below => new PillVector(0, -PillBubbleMetrics.Slide),
        PillBubblePlacement.Right => new PillVector(-PillBubbleMetrics.Slide, 0),
        _ => new PillVector(PillBubbleMetrics.Slide, 0),
    };

    /// <summary>
    /// The frame a grab is measured against: the hover shape at the spot.
    /// </summary>
    public static PillRect GrabbedShape(PillSpot spot, PillScreen screen) =>
        Target(PillStage.Hover, spot, screen).Frame;

    /// <summary>Where a point lies within a shape, as fractions of its size.</summary>
    public static PillPoint GrabFraction(PillPoint point, PillRect shape)
    {
        // The fraction is held to 0–1, so a grab outside the shape counts as its nearest edge. A
        // zero-size axis reads as its centre, 0.5.
        static double Unit(double value) => Math.Min(Math.Max(value, 0), 1);
        return new PillPoint(
            shape.Width > 0 ? Unit((point.X - shape.Left) / shape.Width) : 0.5,
            shape.Height > 0 ? Unit((point.Y - shape.Top) / shape.Height) : 0.5);
    }

    /// <summary>
    /// With no spot, the wide 64 × 44 hover is used.
    /// </summary>
    public static PillSize LiftedSize(PillSpot? spot) =>
        spot is { } s ? SizeOf(PillStage.Hover, s) : MicHoverSize;

    /// <summary>
    /// Moves the centre so the grabbed fraction stays under the pointer. Example: grab x 0.25 on a
    /// 64pt shape puts the centre 16pt right of the pointer.
    /// </summary>
    public static PillPoint MagnetPoint(PillPoint pointer, PillPoint grab, PillSize grabbed, PillRect screen) =>
        ClampDrag(new PillPoint(
            pointer.X + (0.5 - grab.X) * grabbed.Width,
            pointer.Y + (0.5 - grab.Y) * grabbed.Height), grabbed, screen);

    public static PillRect DraggedFrame(PillPoint pointer, PillPoint grab, PillSize size, PillRect screen)
    {
        var centre = ClampDrag(new PillPoint(
            pointer.X + (0.5 - grab.X) * size.Width,
            pointer.Y + (0.5 - grab.Y) * size.Height), size, screen);
        // The frame comes from the clamped centre and is not rounded to whole points.
        return new PillRect(centre.X - size.Width / 2, centre.Y - size.Height / 2, size.Width, size.Height);
    }
}
