/*
 * Paints the pill's pieces with WPF DrawingContext calls: the capsule ground, its edge, the
 * content row, the mic button, the insertion bubble and the dashed awaiting ghost. Every brush
 * comes from Brush, which caches one frozen SolidColorBrush per colour behind a lock. StatePill
 * layers Capsule, Content and Edge, in that order. Content lays out mark, optional timer, text and
 * optional stop button left to right by advancing a single x cursor. DrawLive fits the transcript
 * to the width it is given, trimming from the front.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Selnerex.Pill;

// =====================================================================
// Drawing primitives for the pill.
//
//   capsule       rounded rectangle with corner radius = half its shorter side
//   edge          outline inset by half its thickness
//   statePill     opaque dark ground + content + edge
// =====================================================================

internal static class PillPaint
{
    // Brushes cached by colour.
    private static readonly object Lock = new object();
    /// <summary>
    /// Shared by all callers; every read and write happens inside lock (Lock) in Brush.
    /// </summary>
    private static readonly Dictionary<PillRgba, SolidColorBrush> BrushCache = new Dictionary<PillRgba, SolidColorBrush>();

    /// <summary>
    /// Design colour to System.Windows.Media.Color, with the alpha clamped
    /// to [0, 1] and scaled to a byte.
    /// </summary>
    public static Color ColorOf(PillRgba c)
    {
        // Alpha example: A = 0.5 gives 127.5, and Math.Round's default to-even rounding makes it
        // 128; A = 1.3 clamps to 1 and gives 255.
        return Color.FromArgb((byte)Math.Round(Math.Clamp(c.A, 0.0, 1.0) * 255d), c.R, c.G, c.B);
    }

    /// <summary>A shared, frozen brush for a design token.</summary>
    public static SolidColorBrush Brush(PillRgba c)
    {
        lock (Lock)
        {
            // A hit returns the same frozen instance to every caller, so a cached brush is never
            // modified.
            if (BrushCache.TryGetValue(c, out var found)) return found;
            var brush = new SolidColorBrush(ColorOf(c));
            // Freezing makes the brush immutable, so it can be shared from the cache and used from
            // any thread.
            brush.Freeze();
            // Beyond 512 entries the whole cache is dropped rather than evicted one by one;
            // brushes already handed out stay valid because they are frozen.
            if (BrushCache.Count > 512) BrushCache.Clear();
            BrushCache[c] = brush;
            return brush;
        }
    }

    /// <summary>
    /// Negative sizes are clamped to 0 because the WPF Rect constructor throws on a negative width
    /// or height.
    /// </summary>
    public static Rect R(PillRect r)
    {
        return new Rect(r.X, r.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));
    }

    /// <summary>
    /// A capsule — a rounded rect whose corner radius is half its shorter
    /// side. Nothing is drawn for an empty rect.
    /// </summary>
    public static void Capsule(DrawingContext dc, Brush? fill, Pen? pen, Rect r)
    {
        // Example: a 200 × 44 rect gets radius 22, so the short ends are full semicircles.
        if (r.Width <= 0 || r.Height <= 0) return;
        double radius = Math.Min(r.Width, r.Height) / 2d;
        dc.DrawRoundedRectangle(fill, pen, r, radius, radius);
    }

    /// <summary>
    /// The capsule as a frozen geometry.
    /// </summary>
    public static Geometry CapsuleGeometry(Rect r)
    {
        // Unlike Capsule there is no empty-rect guard; an empty rect yields radius 0. Freezing
        // lets the geometry be shared.
        double radius = Math.Min(r.Width, r.Height) / 2d;
        var geometry = new RectangleGeometry(r, radius, radius);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// A capsule outline inset by half its thickness from <paramref name="r"/>.
    /// </summary>
    public static void Edge(DrawingContext dc, Rect r, PillRgba colour, double thickness = 1)
    {
        // Both sides must exceed twice the thickness, so a 1 px edge needs a rect larger than 2 ×
        // 2.
        if (r.Width <= thickness * 2 || r.Height <= thickness * 2) return;
        // A new frozen pen is built on each call; pens are not cached the way brushes are.
        var pen = new Pen(Brush(colour), thickness);
        pen.Freeze();
        // The stroke is centred on its path, so insetting by half the thickness keeps it inside r.
        // Example: 200 × 44 at (0,0), thickness 1, gives a 199 × 43 rect at (0.5, 0.5).
        var inset = new Rect(r.X + thickness / 2, r.Y + thickness / 2,
                             r.Width - thickness, r.Height - thickness);
        // The radius shrinks by the same half thickness, so the outline stays concentric with the
        // capsule: 22 − 0.5 = 21.5.
        double radius = Math.Max(0, Math.Min(r.Width, r.Height) / 2d - thickness / 2d);
        dc.DrawRoundedRectangle(null, pen, inset, radius, radius);
    }

    /// <summary>
    /// An opaque state pill: dark ground + content + a 1 px edge.
    /// </summary>
    public static void StatePill(DrawingContext dc, PillSpec spec, Rect box,
                                 IReadOnlyList<float> levels)
    {
        // Ground first, content next, edge last, so the outline lies over anything the content
        // draws at the border.
        Capsule(dc, Brush(PillPalette.Background), null, box);
        // Time 0, no dot animation and no pressed stop give a static snapshot.
        Content(dc, spec, box, levels, time: 0, animateDots: false, stopPressed: false);
        Edge(dc, box, PillPalette.Edge, 1);
    }

    /// <summary>
    /// Mark · optional timer · text · optional stop.
    /// </summary>
    public static void Content(DrawingContext dc, PillSpec spec, Rect box,
                               IReadOnlyList<float> levels, double time, bool animateDots,
                               bool stopPressed)
    {
        var line = PillFonts.LineMetrics;

        // Marks centre on a fixed 22 px below the box top, and the baseline centres the text line
        // within PillLayout.Height, not within box.Height.
        double midY = box.Top + 22;
        double textBaseline = box.Top + (PillLayout.Height - line.Height) / 2 + line.Baseline;

        double markWidth = PillSpec.MarkWidth(spec.Mark);
        // With a stop button, 48 px are reserved on the right instead of the trailing pad.
        double rightInset = spec.HasStop ? 48 : PillLayout.PadTrail;

        double x;
        double? remaining = null;
        string? title = null;
        string? detail = null;
        bool detailIsAccent = false;
        double titleWidth = 0;
        double detailWidth = 0;

        if (spec.Text is PillTextPart.Label label)
        {
            title = label.Title;
            detail = string.IsNullOrEmpty(label.Detail) ? null : label.Detail;
            detailIsAccent = label.AccentDetail;
            titleWidth = PillFonts.Width(title, PillLayout.TextSize, PillLayout.TitleWeight);
            detailWidth = detail is null ? 0 : PillFonts.Width(detail, PillLayout.TextSize, PillLayout.DetailWeight);

            // Total is the whole row's width: pads, mark, optional timer, title, optional detail
            // and right inset.
            double total = PillLayout.PadLead + markWidth + PillLayout.Gap
                + (spec.Timer is not null ? spec.TimerWidth + PillLayout.Gap : 0)
                + titleWidth
                + (detail is null ? 0 : PillLayout.DetailGap + detailWidth)
                + rightInset;

            // The group is centred when it fits. Example: box 300, total 200 gives an offset of 50
            // plus PadLead. When it overflows the offset is 0, and only the detail loses the
            // overflow (detail 80, overflow 30 leaves 50); the title is never shortened.
            x = box.Left + Math.Max(0, (box.Width - total) / 2) + PillLayout.PadLead;
            if (total > box.Width && detail is not null)
                detailWidth = Math.Max(0, detailWidth - (total - box.Width));
        }
        else
        {
            // Live text is left-aligned and gets spec.LiveWidth as its room.
            x = box.Left + PillLayout.PadLead;
            remaining = spec.LiveWidth;
        }

        DrawMark(dc, spec.Mark, x, midY, levels, time, animateDots);
        // The cursor moves by the measured mark width plus the gap.
        x += markWidth + PillLayout.Gap;

        // --- Timer ---
        if (spec.Timer is { } timerText)
        {
            var timer = PillFonts.Text(timerText, PillLayout.TextSize, PillLayout.TitleWeight, Brush(PillPalette.Foreground));
            dc.DrawText(timer, new Point(x, textBaseline - timer.Baseline));
            // The cursor advances by spec.TimerWidth, not the drawn timer's own width, so the
            // position matches the total computed above.
            x += spec.TimerWidth + PillLayout.Gap;
        }

        // --- Text ---
        if (spec.Text is PillTextPart.Live live)
        {
            DrawLive(dc, live.Words, live.Placeholder, x, textBaseline, remaining ?? 0);
        }
        else if (title is not null)
        {
            var t = PillFonts.Text(title, PillLayout.TextSize, PillLayout.TitleWeight, Brush(PillPalette.Foreground));
            dc.DrawText(t, new Point(x, textBaseline - t.Baseline));
            x += titleWidth;

            // Truncated against the leftover room.
            if (detail is not null && detailWidth >= 12)
            {
                // Any detail under 12 px of room is skipped outright rather than drawn as a bare
                // ellipsis.
                x += PillLayout.DetailGap;
                var cap = PillFonts.Text(detail, PillLayout.TextSize, PillLayout.DetailWeight,
                                         Brush(detailIsAccent ? PillPalette.Accent : PillPalette.Muted));
                // Trimming starts only when the text overshoots its allowance by more than half a
                // pixel, which tolerates rounding; it then cuts to one line ending in an ellipsis.
                if (cap.WidthIncludingTrailingWhitespace > detailWidth + 0.5)
                {
                    cap.MaxTextWidth = detailWidth;
                    cap.MaxLineCount = 1;
                    cap.Trimming = TextTrimming.CharacterEllipsis;
                }
                dc.DrawText(cap, new Point(x, textBaseline - cap.Baseline));
            }
        }

        // --- Stop capsule ---
        if (spec.HasStop)
        {
            // A StopHit square placed PadStop in from the right edge, with its top 16 px above
            // midY.
            var stop = new Rect(box.Right - PillLayout.PadStop - PillLayout.StopHit, midY - 16, PillLayout.StopHit, PillLayout.StopHit);
            var centre = new Point(stop.X + stop.Width / 2, stop.Y + stop.Height / 2);
            // Pressing swaps the neutral disc and foreground glyph for the danger tint and danger
            // colours.
            dc.DrawEllipse(Brush(stopPressed ? PillPalette.DangerTint : PillPalette.NeutralDisc),
                           null, centre, 14, 14);
            // The glyph's top-left corner sits 5 px up and left of the disc centre.
            var square = new Rect(centre.X - 5, centre.Y - 5, PillLayout.StopGlyph, PillLayout.StopGlyph);
            dc.DrawRoundedRectangle(
                Brush(stopPressed ? PillPalette.Danger : PillPalette.Foreground),
                null, square, PillLayout.StopGlyphRadius, PillLayout.StopGlyphRadius);
        }
    }

    // --- Mark ---

    private static void DrawMark(DrawingContext dc, PillMark mark, double x, double midY,
                                 IReadOnlyList<float> levels, double time, bool animateDots)
    {
        switch (mark)
        {
            case PillMark.Bars:
            {
                // Bars start at x, 6 px apart, and each is centred vertically on midY.
                var heights = PillBars.Heights(levels);
                var brush = Brush(PillPalette.Accent);
                for (int i = 0; i < heights.Length; i++)
                {
                    double left = x + i * 6;
                    double h = heights[i];
                    dc.DrawRoundedRectangle(brush, null,
                        new Rect(left, midY - h / 2, PillBars.BarWidth, h), 1.5, 1.5);
                }
                break;
            }

            case PillMark.Dots:
                for (int i = 0; i < PillLayout.DotCount; i++)
                {
                    // Animated dots take their opacity from time. Static dots cycle through
                    // StaticDots by modulo, so DotCount may exceed that array's length.
                    double opacity = animateDots
                        ? PillMotion.DotOpacity(i, time)
                        : PillMotion.StaticDots[i % PillMotion.StaticDots.Length];
                    // The first dot's centre is at x + 2.5, putting its left edge at x; the dots
                    // are 9 px apart.
                    double left = x + 2.5 + i * 9;
                    // Each PushOpacity is matched by Pop, otherwise the opacity would carry over
                    // to everything drawn afterward.
                    dc.PushOpacity(opacity);
                    dc.DrawEllipse(Brush(PillPalette.Accent), null,
                                   new Point(left, midY), 2.5, 2.5);
                    dc.Pop();
                }
                break;

            case PillMark.Check:
            {
                // A 24 px disc whose left edge sits at x.
                var centre = new Point(x + 12, midY);
                dc.DrawEllipse(Brush(PillPalette.Accent), null, centre, 12, 12);
                PillIcons.Draw(dc, PillSymbol.Checkmark, centre, PillLayout.SymbolSize, Brush(PillPalette.OnAccent));
                break;
            }

            case PillMark.Recording:
            {
                // A 16 px tinted disc with an 8 px danger dot centred in it.
                var centre = new Point(x + 8, midY);
                dc.DrawEllipse(Brush(PillPalette.DangerTint), null, centre, 8, 8);
                dc.DrawEllipse(Brush(PillPalette.Danger), null, centre, 4, 4);
                break;
            }

            case PillMark.Symbol symbol:
            {
                var centre = new Point(x + 12, midY);
                dc.DrawEllipse(Brush(PillPalette.Disc(symbol.Tone)), null, centre, 12, 12);
                PillIcons.Draw(dc, symbol.Glyph, centre, PillLayout.SymbolSize, Brush(PillPalette.Glyph(symbol.Tone)));
                break;
            }
        }
    }

    /// <summary>
    /// The transcript on a single line: confirmed words muted, the rest in
    /// the foreground colour, the placeholder when there is nothing yet.
    /// </summary>
    private static void DrawLive(DrawingContext dc, string words, string placeholder,
                                 double x, double baseline, double width)
    {
        // Fit gets a measuring delegate using the live weight and returns the confirmed and
        // hypothesis strings to draw.
        var fit = PillLiveText.Fit(words, width, s => PillFonts.Width(s, PillLayout.TextSize, PillLayout.LiveWeight));
        var (confirmed, hypothesis) = fit;

        // The placeholder is drawn only when there are neither confirmed nor hypothesis
        // words.
        if (confirmed.Length == 0 && hypothesis.Length == 0)
        {
            var holder = PillFonts.Text(placeholder, PillLayout.TextSize, PillLayout.LiveWeight, Brush(PillPalette.Muted));
            dc.DrawText(holder, new Point(x, baseline - holder.Baseline));
            return;
        }

        // Both parts are joined into one FormattedText; the confirmed length, in UTF-16 code
        // units, marks where the muted colour ends, since SetForegroundBrush indexes that way.
        string whole = confirmed + hypothesis;
        int confirmedUTF16Count = confirmed.Length;

        // Leading truncation, so the newest words stay visible.
        if (width > 0 && PillFonts.Width(whole, PillLayout.TextSize, PillLayout.LiveWeight) > width)
        {
            // Characters are dropped from the front until "…" plus the rest fits, keeping at least
            // one character; each step remeasures. Example: "hello world" with cut 6 becomes
            // "…world".
            int cut = 0;
            while (cut < whole.Length - 1
                && PillFonts.Width("…" + whole[cut..], PillLayout.TextSize, PillLayout.LiveWeight) > width) cut++;

            // Example: 6 confirmed characters and cut 4 give 2 + 1 = 3, so the ellipsis and 2
            // confirmed characters are muted; cut 8 gives 0 + 1, muting only the ellipsis.
            confirmedUTF16Count = Math.Max(0, confirmedUTF16Count - cut) + 1;   // +1 for the ellipsis
            whole = "…" + whole[cut..];
        }

        var text = PillFonts.Text(whole, PillLayout.TextSize, PillLayout.LiveWeight, Brush(PillPalette.Foreground));
        if (confirmedUTF16Count > 0)
            text.SetForegroundBrush(Brush(PillPalette.Muted), 0,
                                    Math.Min(confirmedUTF16Count, whole.Length));

        dc.DrawText(text, new Point(x, baseline - text.Baseline));
    }

    /// <summary>
    /// The mic button — a disc blended toward the hot colour, with the mic
    /// glyph on top.
    /// </summary>
    public static void Mic(DrawingContext dc, Rect box, double hot)
    {
        // The disc radius is fixed at 16, whatever the box size.
        var centre = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        // hot sets how far the disc colour is blended from MicDisc toward MicHot.
        var ring = PillRgba.Mix(PillPalette.MicDisc, PillPalette.MicHot, hot);

        dc.DrawEllipse(Brush(ring), null, centre, 16, 16);
        PillIcons.DrawMic(dc, centre, Brush(PillPalette.White));
    }

    /// <summary>
    /// The insertion bubble: an opaque capsule with the lead text and a key
    /// cap centred in it.
    /// </summary>
    public static void Bubble(DrawingContext dc, Rect frame, string lead, string key)
    {
        // Ground then edge, with no content call in between; the text and key cap are drawn after
        // both.
        Capsule(dc, Brush(PillPalette.Background), null, frame);
        Edge(dc, frame, PillPalette.Edge, 1);

        double leadWidth = PillFonts.Width(lead, PillBubbleMetrics.TextSize, PillBubbleMetrics.TextWeight);
        double keyWidth = PillFonts.Width(key, PillBubbleMetrics.KeySize, PillBubbleMetrics.KeyWeight);
        // The extra 12 is the key cap's horizontal padding, since the cap is keyWidth + 12 wide.
        double total = leadWidth + PillBubbleMetrics.Gap + keyWidth + 12;

        double x = frame.X + (frame.Width - total) / 2;
        double centreY = frame.Y + frame.Height / 2;

        var leadText = PillFonts.Text(lead, PillBubbleMetrics.TextSize, PillBubbleMetrics.TextWeight, Brush(PillPalette.White));
        // Text is centred vertically by half its height, not baseline-aligned as in Content.
        dc.DrawText(leadText, new Point(x, centreY - leadText.Height / 2));
        x += leadWidth + PillBubbleMetrics.Gap;

        // The cap's top sits 9 px above the frame's vertical centre.
        var keyCap = new Rect(x, centreY - 9, keyWidth + 12, PillBubbleMetrics.KeyHeight);
        dc.DrawRoundedRectangle(Brush(PillPalette.NeutralDisc), null, keyCap, PillBubbleMetrics.KeyRadius, PillBubbleMetrics.KeyRadius);

        var keyText = PillFonts.Text(key, PillBubbleMetrics.KeySize, PillBubbleMetrics.KeyWeight, Brush(PillPalette.Foreground));
        // The key text is indented KeyPadding inside the cap.
        dc.DrawText(keyText, new Point(x + PillBubbleMetrics.KeyPadding, centreY - keyText.Height / 2));
    }

    /// <summary>
    /// The awaiting state — a filled capsule with a dashed outline, both
    /// blended toward their hot colours.
    /// </summary>
    public static void Ghost(DrawingContext dc, Rect frame, double hot)
    {
        var fill = PillRgba.Mix(PillPalette.GhostFill, PillPalette.GhostHotFill, hot);
        var line = PillRgba.Mix(PillPalette.GhostLine, PillPalette.GhostHotLine, hot);

        Capsule(dc, Brush(fill), null, frame);

        var pen = new Pen(Brush(line), 1.5)
        {
            DashStyle = new DashStyle(new[] { 4.0 / 1.5, 3.0 / 1.5 }, 0),
            DashCap = PenLineCap.Flat
        };
        pen.Freeze();

        // The 0.75 inset is half the 1.5 px stroke, keeping the dashes inside the frame; widths
        // are clamped so Rect never receives a negative size.
        var inset = new Rect(frame.X + 0.75, frame.Y + 0.75,
                             Math.Max(0, frame.Width - 1.5), Math.Max(0, frame.Height - 1.5));
        double radius = Math.Max(0, Math.Min(frame.Width, frame.Height) / 2d - 0.75);
        dc.DrawRoundedRectangle(null, pen, inset, radius, radius);
    }
}
