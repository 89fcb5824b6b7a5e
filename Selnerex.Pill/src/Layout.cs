using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Pill;

/// <summary>
/// Pill layout metrics: paddings, type, widths and glyph sizes.
/// </summary>
public static class PillLayout
{
    /// <summary>Overlay panel height.</summary>
    public const double Height = 44;

    public const double PadLead = 14;
    public const double PadTrail = 18;
    public const double PadStop = 6;
    public const double Gap = 10;
    public const double DetailGap = 8;

    public const double TextSize = 13.5;
    public const int TitleWeight = 600;
    public const int DetailWeight = 500;
    public const int LiveWeight = 500;

    public const double ListeningWidth = 340;
    public const double HandsFreeWidth = 380;
    public const double MinWidth = 132;
    public const double MaxWidth = 420;

    public const double DiscSize = 24;
    public const double SymbolSize = 12;
    public const double StopSize = 28;
    public const double StopHit = 32;
    public const double StopGlyph = 10;
    public const double StopGlyphRadius = 4;

    public const double RecDot = 8;
    public const double RecHalo = 16;

    /// <summary>Three sequential waiting dots.</summary>
    /// <remarks>
    /// The waiting states show discrete dots stepping left to right.
    /// The cascade lives in PillMotion.
    /// </remarks>
    public const double DotSize = 5;
    public const double DotGap = 4;
    public const int DotCount = 3;

    /// <summary>
    /// Measured on a fixed "00:00", so the width doesn't change as the digits tick.
    /// </summary>
    public static double TimerWidth(IPillTextMeasurer measure) =>
        measure.Width("00:00", TextSize, TitleWeight, true);

    /// <summary>
    /// Rounds up to an even width, then holds it to 132–420. Example: content 201.3 becomes 202,
    /// 100 becomes 132, and 500 becomes 420. An even width keeps half the width whole when
    /// centring.
    /// </summary>
    public static double PillWidth(double content) => Math.Min(Math.Max(Math.Ceiling(content / 2) * 2, MinWidth), MaxWidth);
}

/// <summary>The seven recorded-level bars.</summary>
public static class PillBars
{
    public const int Count = 7;
    public const double BarWidth = 3;
    public const double BarGap = 3;
    public const double MinHeight = 4;
    public const double MaxHeight = 20;

    /// <summary>One slot of recent level per distance from the centre bar.</summary>
    public static int History => PillBars.Count / 2 + 1;

    /// <summary>
    /// 7 × 3 + 6 × 3 = 39pt.
    /// </summary>
    public static double Width => PillBars.Count * PillBars.BarWidth + (PillBars.Count - 1) * PillBars.BarGap;

    /// <summary>
    /// Bar heights for a count: the centre bar shows the newest level, bars
    /// further out older ones, each softened by a mild sweep toward the ends.
    /// </summary>
    public static double[] Heights(
        IReadOnlyList<float> levels,
        int count = 7,
        double minHeight = 4,
        double maxHeight = 20)
    {
        if (count <= 0) return Array.Empty<double>();
        // With an even count, the centre is the right-hand middle bar, so the sweep is lopsided.
        var center = count / 2;
        var heights = new double[count];
        for (var i = 0; i < count; i++)
        {
            var distance = Math.Abs(i - center);
            var level = levels.Count == 0
                ? 0f
                : levels[Math.Max(0, levels.Count - 1 - distance)];
            // NaN and infinities count as silence. Other values are held to 0–1.
            var finite = float.IsFinite(level) ? Math.Clamp(level, 0f, 1f) : 0f;
            // The square root lifts quiet input: a level of 0.25 gives 0.5.
            var feedback = Math.Sqrt(finite);
            // A single bar has a centre of 0, which would divide by zero, so it gets no sweep.
            var scale = center == 0 ? 0 : (double)distance / center;
            // End bars reach at most 55% of the range. Example: level 1 at an end gives 4 + 16 ×
            // 0.55 = 12.8, which rounds to 13.
            var softened = 1 - 0.45 * scale * scale;
            heights[i] = PillMath.Round(minHeight + (maxHeight - minHeight) * feedback * softened);
        }
        return heights;
    }

    /// <summary>
    /// The recorded-level history after a new sample: newest last,
    /// capped at <see cref="History"/> entries.
    /// </summary>
    public static float[] Push(float level, IReadOnlyList<float> levels)
    {
        var pushed = levels.Append(level).ToArray();
        // Keeps the newest History (4) entries and drops the oldest.
        return pushed.Length > PillBars.History ? pushed[^PillBars.History..] : pushed;
    }
}

/// <summary>Live text fitting: the newest words kept, older ones clipped from the left.</summary>
public static class PillLiveText
{
    /// <summary>
    /// Carries its own trailing space, so it joins the first kept word.
    /// </summary>
    public const string Ellipsis = "… ";
    public const int MaxCharacters = 160;

    /// <summary>
    /// Split text into a rendered lead and tail, dropping lead words from
    /// the left until the whole line fits the width.
    /// </summary>
    public static (string Head, string Tail) Fit(
        string text,
        double width,
        Func<string, double> measure)
    {
        var (lead, tail) = Split(text);
        // An empty tail means the text had no words. A non-positive width returns the split
        // unfitted.
        if (tail.Length == 0 || width <= 0) return (lead, tail);

        var words = new List<string>(lead.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var cut = false;
        // Each word carries a trailing space, so the head joins the tail. The ellipsis appears
        // only once a word has been dropped.
        string HeadNow() => (cut ? Ellipsis : "") + string.Concat(words.Select(w => w + " "));
        // The tail is never dropped. If it alone is too wide, the result is the ellipsis plus the
        // tail, still over the width.
        while (words.Count > 0 && measure(HeadNow() + tail) > width)
        {
            words.RemoveAt(0);
            cut = true;
        }
        return (HeadNow(), tail);
    }

    /// <summary>
    /// Partition text into a clipped lead and a tail of whole words held to
    /// <paramref name="maxCharacters"/>, keeping the most recent speech. The
    /// newest word always stays in the tail, even alone over the cap.
    /// </summary>
    public static (string Head, string Tail) Split(
        string text,
        int maxCharacters = MaxCharacters)
    {
        // A null text counts as empty. A null separator splits on any whitespace, so line breaks
        // become single spaces.
        var words = (text ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == 0) return ("", "");

        var tail = words[^1];
        words.RemoveAt(words.Count - 1);
        var lead = "";
        // A tail longer than the cap leaves no room, so the lead is empty.
        var remaining = Math.Max(0, maxCharacters - tail.Length);

        for (var i = words.Count - 1; i >= 0; i--)
        {
            var word = words[i];
            // Each lead word costs its length plus one space. The loop stops at the first word
            // that doesn't fit, so the lead stays contiguous. Example: cap 10 on "aa bbb cccc"
            // gives lead "bbb " and tail "cccc".
            if (remaining < word.Length + 1) break;
            lead = word + " " + lead;
            remaining -= word.Length + 1;
        }
        return (lead, tail);
    }
}

public static class PillMotion
{
    /// <summary>Seconds for one full wave.</summary>
    public const double DotCycle = 1;

    /// <summary>
    /// One opacity per dot, matching DotCount.
    /// </summary>
    public static readonly double[] StaticDots = { 1, 0.62, 0.32 };

    public static double DotOpacity(int index, double time)
    {
        // Each dot lags the one before by a fifth of a cycle.
        var phase = time / DotCycle - index * 0.2;
        // Opacity swings between 0.3 and 1. At time 0, dot 0 is at 1.
        return 0.3 + 0.7 * (0.5 + 0.5 * Math.Cos(2 * Math.PI * phase));
    }
}
