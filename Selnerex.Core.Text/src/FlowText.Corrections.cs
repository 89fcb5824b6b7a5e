using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selnerex.Core.Text;

/// <summary>
/// A sentence as it is forming, while there is still a chance the speaker cancels
/// the last of it.
/// </summary>
internal sealed partial class FlowText
{
    // ─── Corrections ───────────────────────────────────────────────────────────
    // Saying the same thing again with one content word changed replaces the first
    // say rather than following it.

    /// <summary>
    /// Removes every span the speaker took back by saying it again differently,
    /// keeping a tail word where the cut asks for one.
    /// </summary>
    public void SignalBacktrack()
    {
        SentenceFlags? cached = null;
        for (var i = 0; i < t.Count;)
        {
            if (t[i].Kind != TokenKind.Word || SignalAt(i) is not { } s)
            {
                i++;
                continue;
            }

            var cut = CorrectionRange(s, ref cached);
            if (cut == null)
            {
                i = s.Hi + 1;
                continue;
            }

            var c = cut.Value;
            var head = t[c.Lo];
            var keep = c.Keep is { } k ? new[] { Token.Space, t[k.Item1] } : [];
            t.RemoveRange(c.Lo, c.Hi);
            if (c.Keep is { } r) t.InsertRange(r.Item2 - (c.Hi - c.Lo), keep);
            Edited = true;
            if (c.Capital) CarryCapital(head, c.Lo);
            cached = null;
            i = c.Lo;
        }
    }

    /// <summary>
    /// The sentence around token k: its bounds, whether it holds a quote mark and
    /// whether it ends in a question. A cached answer is reused while k lies inside it.
    /// </summary>
    private SentenceFlags SentenceFlagsAround(int k, SentenceFlags? cached)
    {
        if (cached is { } c && k >= c.Lo && k < c.Hi) return c;
        var lo = k;
        var hi = k;
        while (lo > 0 && !SentenceEnd(lo - 1)) lo--;
        while (hi < t.Count && !SentenceEnd(hi)) hi++;
        var quoted = false;
        for (var i = lo; i < hi; i++)
            if (t[i].Kind == TokenKind.Mark && QuoteMarks.Contains(t[i].Key)) { quoted = true; break; }
        return new SentenceFlags(lo, hi, quoted, hi < t.Count && t[hi].Key.Contains('?'));
    }
    // Words that may follow a value and belong to it: time qualifiers, parts of the
    // day, hours and minutes.
    private static HashSet<string> ValueTails =>
        valueTails ??= [.. TimeQualifiers, .. DayParts,
            "минут", "минуты", "минуту", "hours", "hour", "minutes", "o'clock"];

    // Value tails together with measure words: units of time, halves, pairs and dozens.
    private static HashSet<string> Quantities =>
        quantities ??= [..ValueTails, .. W("час минута секунда секунды секунд день дня дней неделя неделю недели недель месяц месяца месяцев год года лет" +
                "\nполтора полторы полчаса пару половину second seconds minute day days week weeks month months year years half couple" +
                "\ndozen")];

    private CorrectedValue? CorrectedValueAt(int k)
    {
        var tk = t[k];
        if (Chars.Of(tk.Key).Any(Chars.IsNumber))
            return tk.Key.Contains('%') ? CorrectedValue.Percent
                : tk.Key.Any(c => "$€£₽¥".Contains(c)) ? CorrectedValue.Money
                : tk.Key.Contains(':') ? CorrectedValue.Clock : CorrectedValue.Number;
        if (tk.Kind != TokenKind.Word) return default;
        var w = tk.Key;
        var polFraction = w.StartsWith("пол", StringComparison.Ordinal) &&
            (IsOrdinal(w[3..]) || w[3..] == "третьего");
        if (NumberWords.Contains(w) || MoreNumerals.Contains(w) || IsOrdinal(w) || polFraction) return CorrectedValue.Number;
        if (DayParts.Contains(w)) return CorrectedValue.DayPart;
        if (RelativeDays.Contains(w)) return CorrectedValue.RelativeDay;
        if (Weekdays.Contains(w)) return CorrectedValue.Day;
        var notAtStart = !SentenceStart(k);
        if (Months.Contains(w) || (tk.StartsUpper && notAtStart && w is "may" or "march"))
            return CorrectedValue.Month;
        if (tk.StartsUpper && notAtStart && w != "i" && !w.StartsWith("i'", StringComparison.Ordinal))
            return CorrectedValue.Name;
        return default;
    }

    // A capitalised word inside a sentence, other than the pronoun I.
    private bool Capitalised(int k) => t[k].Kind == TokenKind.Word && t[k].StartsUpper &&
        !SentenceStart(k) && t[k].Key != "i" && !t[k].Key.StartsWith("i'", StringComparison.Ordinal);

    private bool MayBeName(int p)
    {
        if (t[p].Kind != TokenKind.Word || !t[p].StartsUpper) return false;
        if (Capitalised(p)) return true;
        var k = t[p].Key;
        if (k != "i" && !FrequentWords.ContainsLowercase(k) && !(t[p].Cyrillic && MayBeVerb(k)) && !RequestVerbs.Contains(k)) return true;
        return false;
    }

    private bool ClockNumber(int k)
    {
        var s = t[k].Key;
        return s.Length > 0 && Chars.Count(s) <= 2 && Chars.Of(s).All(Chars.IsNumber) || NumberWords.Contains(s);
    }

    /// <summary>Grammatical-gender class of a word by its ending, or null when the ending is no carrier.</summary>
    private static char? GenderClass(string w)
    {
        var e = Chars.Last(w);
        if (e == null) return null;
        if (Chars.In(e, "а́")) return 'f';
        if (Chars.In(e, "о́")) return 'n';
        if (Chars.In(e, "́") || !Chars.IsLetter(e)) return null;
        return 'm';
    }

    private bool Plain(int k) => !CorrectedValueAt(k).HasValue && !Quantities.Contains(t[k].Key) &&
        !TimeAdverbs.Contains(t[k].Key) && !ClauseAdverbs.Contains(t[k].Key) &&
        !PersonalPronouns.Contains(t[k].Key) && !BackReferences.Contains(t[k].Key) && !SubjectPronouns.Contains(t[k].Key);

    /// <summary>Function words: never the content word a correction turns on.</summary>
    private static HashSet<string> NotContent => notContent ??= [.. Bound, .. Prepositions,
        .. EnPrepositions, .. Determiners, .. RuDeterminers, .. SubjectPronouns, .. PersonalPronouns,
        .. Negations, .. AnswerWords];

    private static HashSet<string> CorrectionBlockers => correctionBlockers ??= [.. Negations, .. AnswerWords, .. SubjectPronouns, .. PersonalPronouns,
        .. W("можно нельзя надо нужно пора стоит удобно удобнее лучше хуже нормально хорошо плохо свободен свободна свободно" +
        "\nсвободны занят занята занято заняты готов готова готово готовы есть будет был была было были буду будем будут" +
        "\nподходит подойдет получится получилось тоже также только" +
        "\ni you he she it we they me him her us them this that these those there is are was were be been am has have had" +
        "\ndo does did will would can could should may might must shall too also only works suits")];

    // An integer written in ASCII digits, optionally signed.
    private static int? AsciiInt(string s) =>
        int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) &&
        s.All(c => c < 128) ? v : default;

    private Diff DiffOf(int x, int y, Signal s, bool words)
    {
        if (Base(t[x].Key) == Base(t[y].Key)) return Diff.Same;
        if (CorrectedValueAt(x) is { } a && a == CorrectedValueAt(y))
        {
            var digits = Chars.Of(t[x].Key).Any(Chars.IsNumber) == Chars.Of(t[y].Key).Any(Chars.IsNumber);
            var h = new[] { AsciiInt(t[x].Key), AsciiInt(t[y].Key) }.Where(v => v.HasValue).Select(v => v!.Value).ToArray();
            var clock = h.Length == 2 && Math.Abs(h[0] - h[1]) == 12 && h.All(v => v >= 0 && v <= 24);
            if (!s.SameThing || a != CorrectedValue.Name && digits && !clock) return Diff.Value;
        }
        return words && ContentWord(x) && ContentWord(y) && t[x].Cyrillic == t[y].Cyrillic ? Diff.Word : Diff.Mismatch;
    }

    // A word that is not a function word.
    private bool ContentWord(int k) => t[k].Kind == TokenKind.Word && !NotContent.Contains(t[k].Key);

    // A Cyrillic adjective or modifier, which agrees with the word after it.
    private bool AgreesAt(int k) => t[k].Cyrillic && t[k].Key != "это" && (IsAdjective(t[k].Key) || IsModifier(t[k].Key));

    private bool Blocks(int k) =>
        CorrectionBlockers.Contains(t[k].Key) ||
        Ends(t[k].Key, ["n't", "'s", "'re", "'ll", "'m", "'d", "'ve"]) ||
        t[k].Cyrillic && Predicate(k, false, false);

    private bool SameSave(IReadOnlyList<int> o, IReadOnlyList<int> c, Signal s, bool words)
    {
        var differs = false;
        foreach (var (x, y) in o.Zip(c))
            switch (DiffOf(x, y, s, words))
            {
                case Diff.Same: break;
                case Diff.Word: case Diff.Value: differs = true; break;
                default: return false;
            }
        return differs;
    }

    // How the first version's last word fares when the second version is one word
    // shorter: a moving tail is kept, and after "в" or "at" a second clock number is dropped.
    private Tail? ShortTail(int last, int k, int? p, Signal s)
    {
        if (s.SameThing) return default;
        if (MovingTails.Contains(t[last].Key)) return Tail.Keep;
        if (p is not { } at || Base(t[at].Key) is not ("в" or "at") || !ClockNumber(last) || !ClockNumber(k)) return default;
        return Tail.Drop;
    }

    private static List<int> Slice(IReadOnlyList<int> a, int lo, int hi)
    {
        var r = new List<int>(Math.Max(0, hi - lo));
        for (var i = lo; i < hi; i++) r.Add(a[i]);
        return r;
    }

    /// <summary>
    /// A run of capitalised words ending in a name, said again as a different run of
    /// capitalised words after the same preposition, if any: the second name replaces
    /// the first.
    /// </summary>
    private Replaced? NameRun(List<int> o, List<int> c, Signal s)
    {
        if (s.SameThing || o.Count == 0 || c.Count == 0) return default;
        int a = o[0], b = c[0];
        var p1 = IsPreposition(t[a].Key);
        if (p1 != IsPreposition(t[b].Key) || p1 && Base(t[a].Key) != Base(t[b].Key)) return default;
        var skip = p1 ? 1 : 0;
        var oc = Slice(o, skip, o.Count);
        if (oc.Count < 2 || !oc.All(Capitalised) || CorrectedValueAt(oc[^1]) != CorrectedValue.Name) return default;
        var cc = Slice(c, skip, c.Count).TakeWhile(Capitalised).ToList();
        if (!cc.Any(x => CorrectedValueAt(x) == CorrectedValue.Name) || cc.Select(x => t[x].Key).SequenceEqual(oc.Select(x => t[x].Key))) return default;
        return new Replaced(skip + cc.Count, true, null);
    }

    /// <summary>
    /// Whether the words in c say again what o said with a word, value or name changed,
    /// and if so how much of c the replacement covers.
    /// </summary>
    private Replaced? Replacing(List<int> o, List<int> c, int? before, Signal s, bool paused)
    {
        var n = o.Count;
        if (n == 0 || c.Count == 0) return default;
        int a = o[0], b = c[0];
        if (NameRun(o, c, s) is { } name) return name;
        var pa = IsPreposition(t[a].Key);
        var pb = IsPreposition(t[b].Key);
        var value = CorrectedValueAt(a);

        // The same preposition opening both versions.
        if (pa && pb && Base(t[a].Key) == Base(t[b].Key) && n >= 2)
        {
            if (c.Count >= n && SameSave(Slice(o, 1, n), Slice(c, 1, n), s, false))
                return new Replaced(n, true, null);
            if (n >= 3 && c.Count == n - 1 && ShortTail(o[n - 1], o[n - 2], a, s) is { } tail &&
                SameSave(Slice(o, 1, n - 1), Slice(c, 1, c.Count), s, false))
                return new Replaced(n - 1, true, tail == Tail.Keep ? o[n - 1] : null);
        }

        // A value said again; a number right after a number is one numeral, not two.
        if (value is { } v && !pa &&
            !(before is { } j && v == CorrectedValue.Number && CorrectedValueAt(j) == CorrectedValue.Number))
        {
            if (pb && before is { } u && !IsPreposition(t[u].Key) && c.Count >= n + 1 &&
                CorrectedValueAt(c[1]) == v && SameSave(o, Slice(c, 1, n + 1), s, false))
                return new Replaced(n + 1, true, null);
            if (CorrectedValueAt(b) == v)
            {
                if (c.Count >= n && SameSave(o, Slice(c, 0, n), s, false))
                    return new Replaced(n, true, null);
                if (n >= 2 && c.Count == n - 1 && ShortTail(o[n - 1], o[n - 2], before, s) is { } tail &&
                    SameSave(Slice(o, 0, n - 1), c, s, false))
                    return new Replaced(n - 1, true, tail == Tail.Keep ? o[n - 1] : null);
            }
        }

        if (!pa && !value.HasValue && n >= 2 && c.Count >= n && Base(t[a].Key) == Base(t[b].Key) &&
            SameSave(Slice(o, 1, n), Slice(c, 1, n), s, false))
            return new Replaced(n, true, null);

        // What follows needs a strong signal and a pause before the second version.
        if (!s.Strong || !paused || c.Any(Blocks)) return default;

        if (pa && pb && Base(t[a].Key) == Base(t[b].Key) && n >= 2 && n <= 4 && c.Count <= 5 &&
            !o.Skip(1).Any(x => IsPreposition(t[x].Key)) && o.Skip(1).All(Plain) &&
            c.Skip(1).All(x => IsPreposition(t[x].Key) || Plain(x)) &&
            !o.Select(x => Base(t[x].Key)).SequenceEqual(c.Select(x => Base(t[x].Key))))
            return new Replaced(c.Count, false, null);

        if (n == 1 && c.Count == 1 && Plain(a) && Plain(b) && ContentWord(a) && ContentWord(b) &&
            t[a].Cyrillic == t[b].Cyrillic && t[a].Key != t[b].Key &&
            !(before is { } k && AgreesAt(k)) &&
            (!t[a].Cyrillic || MayBeVerb(t[a].Key) == MayBeVerb(t[b].Key)))
            return new Replaced(1, false, null);

        if (!pa && n >= 2 && n <= 4 && c.Count == n && o.All(Plain) && c.All(Plain) &&
            Base(t[a].Key) == Base(t[b].Key) && SameSave(Slice(o, 1, n), Slice(c, 1, c.Count), s, true))
            return new Replaced(n, false, null);

        return default;
    }

    /// <summary>
    /// Whether the words after a repeated span may follow it: a preposition with up to
    /// three words after it, value tails, values, and a counted noun after a number.
    /// </summary>
    private bool MayFollow(List<int> rest, int last, Signal s, bool count, bool repeated)
    {
        if (s.SameThing) return false;
        // Words counted after a preposition, up to three, may follow it.
        var after = 0;
        var agreed = true;
        var before = last;
        foreach (var k in rest)
        {
            try
            {
                var ki = t[k].Key;
                if (Blocks(k) || Frames.Contains(ki)) return false;
                if (IsPreposition(ki))
                {
                    if (!s.Strong && !repeated && !agreed) return false;
                    after = 1;
                    agreed = false;
                    continue;
                }
                if (ValueTails.Contains(ki) || CorrectedValueAt(k) != null) { agreed = true; continue; }
                if (after > 0 && after <= 3 && t[k].Kind == TokenKind.Word) { after++; continue; }
                if (count && k == rest[^1] && CorrectedValueAt(before) == CorrectedValue.Number &&
                    t[k].Kind == TokenKind.Word && (t[k].Cyrillic ? !MayBeVerb(ki) : ki.EndsWith('s') || t[before].Key is "one" or "1")) continue;
                return false;
            }
            finally { before = k; }
        }
        return s.Strong || repeated || agreed;
    }

    private bool SentenceEnd(int k) => t[k].Kind == TokenKind.Newline || t[k].IsTerminal && !SoftEllipsis(k);

    // Words that may open what follows a correction: courtesy, clause openers,
    // conjunctions and apologies.
    private static HashSet<string> AfterCorrection => afterCorrection ??= [.. TailCourtesy, .. TailClauses,
        "и", "а", "но", "или", "то", "что", "чтобы", "извини", "извините", "прости", "простите",
        "and", "but", "or", "then", "so", "because", "since", "sorry"];
}
