/*
 * Turns a pill state into an immutable description of the floating pill: its kind, a key, a
 * leading mark, its text, an optional timer and stop button, its width and its accessible strings.
 * PillSpec.Make switches over PillState. Most states go through a local helper that builds Label
 * text sized by LabelWidth. Listening and elapsed hands-free states instead get Live text at fixed
 * layout widths. LiveWidth then takes the fixed chrome out of Width to find the room left for the
 * live words. All measured widths come from the supplied IPillTextMeasurer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace Selnerex.Pill;

public abstract record PillTextPart
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Live and Label are the only
    /// text shapes a spec can carry.
    /// </summary>
    private PillTextPart() { }

    public sealed record Live(string Words, string Placeholder) : PillTextPart;

    public sealed record Label(string Title, string Detail, bool AccentDetail) : PillTextPart;
}

/// <summary>
/// Record equality compares every backing field below, so two specs are equal only when kind, key,
/// mark, text, timer, widths and both spoken strings all match.
/// </summary>
public sealed record PillSpec : IEquatable<PillSpec>
{
    private readonly PillStateKind kind;
    public required PillStateKind Kind
    {
        get => kind;
        init => kind = value;
    }

    private readonly string key;
    public required string Key
    {
        get => key;
        init => key = value;
    }

    private readonly PillMark mark;
    public required PillMark Mark
    {
        get => mark;
        init => mark = value;
    }

    private readonly PillTextPart text;
    public required PillTextPart Text
    {
        get => text;
        init => text = value;
    }

    private readonly string? timer;
    public string? Timer
    {
        get => timer;
        init => timer = value;
    }

    private readonly string? stopLabel;
    public string? StopLabel
    {
        get => stopLabel;
        init => stopLabel = value;
    }

    private readonly double width;
    public required double Width
    {
        get => width;
        init => width = value;
    }

    private readonly double timerWidth;
    public double TimerWidth
    {
        get => timerWidth;
        init => timerWidth = value;
    }

    private readonly string? announcement;
    public string? Announcement
    {
        get => announcement;
        init => announcement = value;
    }

    private readonly string accessibleName;
    public required string AccessibleName
    {
        get => accessibleName;
        init => accessibleName = value;
    }

    /// <summary>
    /// Only the hands-free cases in Make set StopLabel, so only those specs report a stop button.
    /// </summary>
    public bool HasStop
    {
        get
        {
            return !(StopLabel is null);
        }
    }

    public bool IsLive
    {
        get
        {
            return Text is PillTextPart.Live;
        }
    }

    /// <summary>
    /// Yields null for Label text. For Live text it subtracts lead padding, the mark, a gap, the
    /// timer plus a gap when a timer exists, and trailing space. The result is clamped at zero, so
    /// a Width of 200 against 230 of overhead gives 0 rather than -30.
    /// </summary>
    public double? LiveWidth
    {
        get
        {
            if (!(Text is PillTextPart.Live))
                return null;
            var overhead = PillLayout.PadLead
                + MarkWidth(Mark)
                + PillLayout.Gap;
            if (Timer is not null)
                overhead += TimerWidth + PillLayout.Gap;
            // A stop button reserves 48 in place of the trailing padding, the same 48 the
            // hands-free countdown width adds in Make.
            overhead += HasStop ? 48d : PillLayout.PadTrail;
            return Math.Max(0, Width - overhead);
        }
    }

    /// <summary>
    /// Returns null for Hidden and for any state no case matches. The announcement is computed
    /// once. It goes onto every label spec and the countdown spec, but not onto the Listening or
    /// elapsed hands-free specs. The microphone name reaches only Announcement and SilenceDetail.
    /// </summary>
    public static PillSpec? Make(PillState state, PillText text, IPillTextMeasurer measure, string? microphone = null)
    {
        PillMark sym(PillSymbol glyph, PillTone tone) => new PillMark.Symbol(glyph, tone);
        var announcement = text.Announcement(state, microphone);

        // This local helper shadows the outer Make. It builds a Label spec whose AccessibleName
        // joins title and detail with ", ", and falls back to the title alone when detail is null.
        PillSpec Make(PillStateKind kind, string key, PillMark mark, string title, string? detail = null, bool accent = false) =>
            new PillSpec
            {
                Kind = kind,
                Key = key,
                Mark = mark,
                Text = new PillTextPart.Label(title, detail, accent),
                Width = LabelWidth(mark, title, detail, measure),
                Announcement = announcement,
                AccessibleName = detail is null ? title : title + ", " + detail,
            };

        switch (state)
        {
            case PillState.Hidden:
                return null;
            case PillState.Listening l:
                return new PillSpec
                {
                    Kind = PillStateKind.Listening,
                    Key = "listening",
                    Mark = new PillMark.Bars(),
                    Text = new PillTextPart.Live(l.LiveText ?? "", text.Listening),
                    Width = PillLayout.ListeningWidth,
                    AccessibleName = text.Listening,
                };
            // This case must precede the general HandsFree case because that one would also match.
            // The `{ } secs` pattern matches only a non-null Left. Ceiling rounds the remaining
            // time up, so 4.2 seconds left shows as 5.
            case PillState.HandsFree { Left: { } secs }:
            {
                var timer = PillText.Timer(Math.Ceiling(secs));
                var mark = new PillMark.Recording();
                var timerW = PillLayout.TimerWidth(measure);
                // The width is summed by hand rather than through LabelWidth because the row also
                // holds a timer and the stop button. The order is lead padding, mark, gap, timer,
                // gap, title, detail gap, detail, then 48 for the button, rounded through
                // PillWidth.
                var width = PillLayout.PadLead + MarkWidth(mark) + PillLayout.Gap + timerW + PillLayout.Gap;
                width += measure.Width(text.HandsFreeLeft, PillLayout.TextSize, PillLayout.TitleWeight, false);
                width += PillLayout.DetailGap + measure.Width(text.HandsFreeEnds, PillLayout.TextSize, PillLayout.DetailWeight, false);
                width += 48.0;
                return new PillSpec
                {
                    Kind = PillStateKind.HandsFree,
                    Key = "handsFree.left",
                    Mark = mark,
                    Text = new PillTextPart.Label(text.HandsFreeLeft, text.HandsFreeEnds, false),
                    Timer = timer,
                    TimerWidth = timerW,
                    StopLabel = text.Stop,
                    Width = PillLayout.PillWidth(width),
                    Announcement = announcement,
                    AccessibleName = $"{text.HandsFree}, {timer} {text.HandsFreeLeft}, {text.HandsFreeEnds}",
                };
            }
            // Reached when Left is null. It shows elapsed time with live words at the fixed
            // HandsFreeWidth.
            case PillState.HandsFree h:
            {
                var timer = PillText.Timer(h.Elapsed);
                return new PillSpec
                {
                    Kind = PillStateKind.HandsFree,
                    Key = "handsFree",
                    Mark = new PillMark.Recording(),
                    Text = new PillTextPart.Live(h.LiveText ?? "", text.Listening),
                    Timer = timer,
                    TimerWidth = PillLayout.TimerWidth(measure),
                    StopLabel = text.Stop,
                    Width = PillLayout.HandsFreeWidth,
                    AccessibleName = text.HandsFree + ", " + timer,
                };
            }
            case PillState.Polishing:
                return Make(PillStateKind.Polishing, "polishing", new PillMark.Dots(), text.Polishing);
            case PillState.Inserted:
                return Make(PillStateKind.Inserted, "inserted", new PillMark.Check(), text.Inserted, text.UndoHint);
            case PillState.VoiceEdit v:
                // The key embeds the selection count, for example "voiceEdit.3", so each count
                // yields its own key.
                return Make(PillStateKind.VoiceEdit, $"voiceEdit.{v.SelectionWords}", sym(PillSymbol.Pencil, PillTone.Accent),
                    text.VoiceEdit, text.Selected(v.SelectionWords));
            case PillState.Copied:
                return Make(PillStateKind.Copied, "copied", sym(PillSymbol.Clipboard, PillTone.Neutral),
                    text.Copied, text.PasteHint);

            case PillState.Learned l:
            {
                // A null or all-whitespace word trims to empty. The detail then becomes null, so
                // only the title shows, and the key is just "learned.".
                var word = (l.Word ?? "").Trim();
                return Make(PillStateKind.Learned, $"learned.{word}", sym(PillSymbol.Sparkles, PillTone.Accent),
                    text.Learned, word.Length == 0 ? null : word, accent: true);
            }
            case PillState.Offline:
                return Make(PillStateKind.Offline, "offline", sym(PillSymbol.WifiSlash, PillTone.Neutral),
                    text.Offline, text.OfflineDetail);
            case PillState.Draft:
                return Make(PillStateKind.Draft, "draft", sym(PillSymbol.Laptop, PillTone.Neutral),
                    text.Draft, text.DraftDetail);
            case PillState.Silence s:
            {
                // The resolved microphone detail is part of the key, so a different name gives a
                // different key.
                var name = text.SilenceDetail(microphone);
                return Make(PillStateKind.Silence, $"silence.{name}", sym(PillSymbol.MicSlash, PillTone.Warn),
                    text.Silence, name);
            }
            case PillState.Refused r:
            {
                // Only TooBrief gets the waveform glyph; every other reason shows the prohibited
                // sign.
                var (title, detail) = text.Refused(r.Reason);
                var glyph = r.Reason == RefuseReason.TooBrief ? PillSymbol.Waveform : PillSymbol.Prohibited;
                // The key embeds the reason's enum name, for example "refused.TooBrief".
                return Make(PillStateKind.Refused, $"refused.{r.Reason}", sym(glyph, PillTone.Warn), title, detail);
            }
            case PillState.Limit:
                return Make(PillStateKind.Limit, "limit", sym(PillSymbol.Hourglass, PillTone.Warn), text.Limit);
            case PillState.Cancelled c:
                // The key records whether a shortcut was used. That flag also selects the restore
                // hint or the restore-from-menu detail.
                return Make(PillStateKind.Cancelled, "cancelled." + (c.Shortcut ? "true" : "false"),
                    sym(PillSymbol.UturnBackward, PillTone.Neutral), text.Cancelled,
                    c.Shortcut ? text.RestoreHint : text.RestoreFromMenu);
            case PillState.Undo u:
            {
                var (title, detail) = text.Undo(u.Pill);
                // The Refused arm's key carries both IsAsSaid and Why, for example
                // "undo.refused.true." followed by Why. Any other undo kind falls to a warning
                // exclamation with the plain key "undo".
                var (mark, key) = u.Pill switch
                {
                    UndoPill.Deleted => (sym(PillSymbol.DeleteBackward, PillTone.Neutral), "undo.deleted"),
                    UndoPill.AsSaid => (sym(PillSymbol.QuoteBubble, PillTone.Neutral), "undo.asSaid"),
                    UndoPill.Refused f => (sym(PillSymbol.Exclamation, PillTone.Warn), $"undo.refused.{(f.IsAsSaid ? "true" : "false")}.{f.Why}"),
                    _ => (sym(PillSymbol.Exclamation, PillTone.Warn), "undo"),
                };
                return Make(PillStateKind.Undo, key, mark, title, detail);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Bars and Recording take widths from their own constants, and Dots is fixed at 23. Every
    /// symbol mark, and Check, falls to the disc size.
    /// </summary>
    public static double MarkWidth(PillMark mark) =>
        mark switch
        {
            PillMark.Bars => PillBars.Width,
            PillMark.Dots => 23,
            PillMark.Recording => PillLayout.RecHalo,
            _ => PillLayout.DiscSize,
        };

    /// <summary>
    /// Sums lead padding, the mark, a gap and the title measured at title weight. It adds the
    /// detail gap and detail at detail weight only when the detail is non-empty, then trailing
    /// padding, and passes the total through PillWidth.
    /// </summary>
    public static double LabelWidth(PillMark mark, string title, string? detail, IPillTextMeasurer measure)
    {
        var width = PillLayout.PadLead + MarkWidth(mark) + PillLayout.Gap;
        width += measure.Width(title, PillLayout.TextSize, PillLayout.TitleWeight, false);
        if (!string.IsNullOrEmpty(detail))
            width += PillLayout.DetailGap + measure.Width(detail, PillLayout.TextSize, PillLayout.DetailWeight, false);
        width += PillLayout.PadTrail;
        return PillLayout.PillWidth(width);
    }
}
