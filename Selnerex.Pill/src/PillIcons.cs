/*
 * Draws the Pill's symbols as vector paths into a WPF DrawingContext. Every path is authored in a
 * 24-unit square. Draw looks a symbol up in the Glyphs table, while DrawMic, DrawTick and
 * DrawChevron each wrap one standalone geometry as a single stroked part. All four hand off to
 * DrawParts, which scales the square to the requested size, centres it on the given point, and
 * strokes or fills each part. The geometries are parsed and frozen once, during static
 * initialisation, and shared by every call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Selnerex.Pill;

/// <summary>
/// The Pill's symbols: stroked and filled path geometries, drawn into a
/// DrawingContext and scaled to the requested size.
/// </summary>
internal static class PillIcons
{
    private static Part S(string data) => new(G(data), false);
    private static Part F(string data) => new(G(data), true);

    /// <summary>
    /// Parses WPF path mini-language. Malformed data throws here, and because every call sits in a
    /// static field initialiser, that would surface as a failure of the type's initialisation on
    /// first use.
    /// </summary>
    private static Geometry G(string data)
    {
        var geo = Geometry.Parse(data);
        // A frozen geometry is immutable, so one instance can be reused by every draw and from any
        // thread.
        geo.Freeze();
        return geo;
    }

    /// <summary>Draws a symbol centred on the point, fitted in a size-point square.</summary>
    public static void Draw(DrawingContext dc, PillSymbol symbol, Point centre, double size,
        Brush brush)
    {
        // An unknown symbol draws nothing rather than throwing.
        if (!Glyphs.TryGetValue(symbol, out var parts)) return;
        // Widths are in path units, not points. The pen is applied under the scaling transform, so
        // 2.8 units at size 12 comes out as 2.8 × 12/24 = 1.4 points.
        var strokeUnits = symbol == PillSymbol.Checkmark ? 3.4 : 2.8;
        DrawParts(dc, parts, centre, size, 24, strokeUnits, brush);
    }

    /// <summary>A microphone, its 24-unit path drawn 16 points square.</summary>
    public static void DrawMic(DrawingContext dc, Point centre, Brush brush)
        => DrawParts(dc, new[] { new Part(Mic, false) }, centre, 16, 24, 1.75, brush);

    /// <summary>A bare check mark.</summary>
    public static void DrawTick(DrawingContext dc, Point centre, double size, Brush brush)
        => DrawParts(dc, new[] { new Part(Tick, false) }, centre, size, 24, 3, brush);

    /// <summary>A downward disclosure chevron.</summary>
    public static void DrawChevron(DrawingContext dc, Point centre, double size, Brush brush)
        => DrawParts(dc, new[] { new Part(Chevron, false) }, centre, size, 24, 2.8, brush);

    private static void DrawParts(DrawingContext dc, Part[] parts, Point centre, double size,
        double box, double strokeUnits, Brush brush)
    {
        // Size over box maps path units to points; for DrawMic, 16/24 turns its 1.75-unit pen into
        // about 1.17 points.
        var scale = size / box;
        var pen = new Pen(brush, strokeUnits)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        // Scales the box and moves its origin to the top-left of the target square. For example,
        // centre (20,20) and size 16 give scale 2/3 and offset (12,12), so the box centre (12,12)
        // lands on 12 + 12 × 2/3 = 20.
        var xf = new MatrixTransform(scale, 0, 0, scale, centre.X - size / 2, centre.Y - size / 2);
        xf.Freeze();

        // This Push must be matched by the Pop below, or the transform would also apply to
        // whatever the caller draws next.
        dc.PushTransform(xf);
        foreach (var part in parts)
        {
            // Filled parts get no outline and stroked parts no fill; the same brush serves both.
            if (part.Filled) dc.DrawGeometry(brush, null, part.Geometry);
            else dc.DrawGeometry(null, pen, part.Geometry);
        }
        dc.Pop();
    }

    /// <summary>
    /// Path data in a 24-unit box; F parts are filled, S parts stroked.
    /// </summary>
    private static readonly Dictionary<PillSymbol, Part[]> Glyphs = new()
    {
        [PillSymbol.Checkmark] = new[] { S("M5 12 10 17 19 6") },
        [PillSymbol.Pencil] = new[] { S("M12 20h9"), S("M16.376 3.622a1 1 0 0 1 3.002 3.002L7.368 18.635a2 2 0 0 1-.855.506l-2.872.838a.5.5 0 0 1-.62-.62l.838-2.872a2 2 0 0 1 .506-.854z") },
        [PillSymbol.Clipboard] = new[] { S("M11 14h7.5"), S("M16 10h-6"), S("M16 4h2a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h2") },
        [PillSymbol.Sparkles] = new[] { F("m11 14.5 1.06 2.33a2 2 0 0 0 .62.64L15 19l-2.32 1.06a2 2 0 0 0-.64.62L11 23.5l-1.06-2.32a2 2 0 0 0-.62-.64L7 19l2.32-1.06a2 2 0 0 0 .64-.62z"), F("m17 12 .84 1.82a2 2 0 0 0 1.34 1.34L21.5 16l-1.82.84a2 2 0 0 0-1.34 1.34L17 20.5l-.84-1.82a2 2 0 0 0-1.34-1.34L12.5 16l1.82-.84a2 2 0 0 0 1.34-1.34z") },
        [PillSymbol.WifiSlash] = new[] { S("M12 20h.01"), S("M8.5 16.429a5 5 0 0 1 7 0"), S("M5 12.859a10 10 0 0 1 5.17-2.69"), S("M19 8.5c3.387 1.212 5.763 3.756 7 7"), S("m2 2 20 20") },
        [PillSymbol.Laptop] = new[] { S("M15.853 20H4a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v12"), S("M20.054 15.987H2.161") },
        [PillSymbol.MicSlash] = new[] { S("M12 16.95A7 7 0 0 0 19 10"), S("M17.451 17.465A7 7 0 0 1 5 10"), S("M8 21h8"), S("m2 2 20 20") },
        [PillSymbol.Lock] = new[] { S("M12 17v5"), S("M7 8V6a5 5 0 0 1 10 0v2") },
        [PillSymbol.Exclamation] = new[] { S("M12 8v4"), S("M12 17h.01") },
        [PillSymbol.Hourglass] = new[] { S("M5 22h14"), S("M5 2h14"), S("M17 22v-4.172a2 2 0 0 0-.586-1.414L12 12l-4.414 4.414A2 2 0 0 0 7 17.828V22") },
        [PillSymbol.UturnBackward] = new[] { S("m12 19-7-7 7-7"), S("M19 12H5") },
        [PillSymbol.DeleteBackward] = new[] { S("M10.0126 20.9275H5C4.20435 20.9275 3.44129 20.6114 2.87868 20.0488C2.31607 19.4862 2 18.7231 2 17.9275V5.92749C2 5.13184 2.31607 4.36878 2.87868 3.80617C3.44129 3.24356 4.20435 2.92749 5 2.92749H21C21.7956 2.92749 22.5587 3.24356 23.1213 3.80617C23.6839 4.36878 24 5.13184 24 5.92749V17.9275C24 18.7231 23.6839 19.4862 23.1213 20.0488C22.5587 20.6114 21.7956 20.9275 21 20.9275H15.9874"), S("m16 10 6 6m-6 0 6-6") },
        [PillSymbol.QuoteBubble] = new[] { S("M13 14a1 1 0 0 0 1-1V9.5L16.5 11l1.5-2"), S("M6 14a1 1 0 0 0 1-1V9.5L9.5 11 11 9"), S("M7.9 20A9 9 0 1 0 4 16.1L2 22Z") },
        [PillSymbol.Waveform] = new[] { S("M3 10v4"), S("M7.5 6v12"), S("M12 3v18"), S("M16.5 7v10"), S("M21 10v4") },
        [PillSymbol.Prohibited] = new[] { S("M12 2a10 10 0 1 1 0 20a10 10 0 1 1 0-20z"), S("m4.9 4.9 14.2 14.2") }
    };

    /// <summary>
    /// Drawn through their own helpers rather than the Glyphs table. Mic's four subpaths are
    /// stroked together as one part.
    /// </summary>
    private static readonly Geometry Mic = G("M12 2a3 3 0 0 0-3 3v7a3 3 0 0 0 6 0V5a3 3 0 0 0-3-3Z M19 10v2a7 7 0 0 1-14 0v-2 M12 19v3 M8 22h8");
    private static readonly Geometry Tick = G("M20 6 9 17l-5-5");
    private static readonly Geometry Chevron = G("m6 9 6 6 6-6");

    private sealed record Part(Geometry Geometry, bool Filled);
}
