using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Core.Text;

public static class ListRules
{
    // Per-item budget of content tokens; a longer item drops the list.
    public const int MaxItemWords = 25;

    // Opening words that all items may share without the run being
    // taken for a repeated sentence frame.
    private static HashSet<string>? sameWordExempt;
    /// <summary>
    /// Kept lazy because static initializers run in textual order and RuNeuterExceptions is
    /// declared further down. As a plain initializer it would still be null here, and Concat would
    /// throw during type initialization.
    /// </summary>
    private static HashSet<string> SameWordExempt => sameWordExempt ??=
        new(RuNeuterExceptions.Concat(FlowText.W("the a an my your our his her their its this that these those some i we you he she they it to я мы ты вы он она они")));

    public static string Apply(string text, IReadOnlyList<string> languages,
        string before = "", string after = "")
    {
        // Codes are matched by prefix after lowering, so regional tags such as "ru-RU" count.
        bool ru = languages.Any(l => Chars.Lower(l).StartsWith("ru", StringComparison.Ordinal));
        bool en = languages.Any(l => Chars.Lower(l).StartsWith("en", StringComparison.Ordinal));
        Caret? caret;
        // The cheap checks run before lexing. A caret with text after it on its line rejects the
        // whole rewrite.
        if (!(ru || en) || text.Length == 0
            || (caret = CaretOf(before, after)) is not Caret caretSense
            || !MayHoldList(text))
            return text;
        var tokens = Lex(text);
        if (ListFind(tokens, ru, en) is not ListFound list
            || Render(list, tokens) is not string rendered)
            return text;
        // After a colon the caret line already introduces the list. The rewrite then applies only
        // when no word or literal comes before the first marker.
        if (caretSense == Caret.AfterColon)
            for (int i = 0; i < list.Markers[0].First; i++)
                if (tokens[i].IsContent)
                    return text;
        return rendered;
    }

    // A numbered list written onto a caret line that already holds text.
    public static bool OwnLine(string text, string before)
    {
        // Only a list opening with item 1 and spanning more than one line qualifies; single-line
        // text never does.
        if (!text.StartsWith("1. ", StringComparison.Ordinal)
            || !Chars.Of(text).Any(Chars.IsNewline))
            return false;
        return Chars.Of(TextJoin.CaretLine(before)).Any(c => !Chars.IsWhitespace(c));
    }

    private enum Caret { LineStart, AfterSentence, AfterColon }

    // A caret on a fresh line, after a finished sentence, or right after
    // a colon; text after the caret on its line rules out a list.
    private static Caret? CaretOf(string before, string after)
    {
        foreach (string c in Chars.Of(after))
        {
            if (Chars.IsNewline(c)) break;
            if (!Chars.IsWhitespace(c)) return null;
        }
        var scalars = Chars.Of(TextJoin.CaretLine(before));
        string? last = null;
        for (int i = scalars.Length - 1; i >= 0; i--)
            if (!Chars.IsWhitespace(scalars[i])) { last = scalars[i]; break; }
        // An empty or blank caret line counts as a fresh line.
        if (last == null) return Caret.LineStart;
        if (last == ":") return Caret.AfterColon;
        // A line holding only punctuation, such as "...", does not count as a finished sentence.
        if (Chars.In(last, ".!?…")
            && scalars.Any(Chars.IsLetter)) return Caret.AfterSentence;
        return null;
    }

    // ---------------------------------------------------------------
    // Cheap gate: a single line holding both a one-marker and a
    // two-marker word.
    internal static bool MayHoldList(string text)
    {
        bool one = false, two = false;
        var word = new List<int>(12);
        bool inWord = false, collecting = false;
        void End()
        {
            if (collecting)
            {
                while (word.Count > 0 && word[^1] == '-') word.RemoveAt(word.Count - 1);
                foreach (var (marker, isOne) in MarkerWords)
                    if (marker.AsSpan().SequenceEqual(word.ToArray()))
                    {
                        if (isOne) one = true; else two = true;
                    }
            }
            word.Clear();
            inWord = collecting = false;
        }
        // Starting from a space means the first scalar is never taken as following a digit.
        int prev = ' ';
        int[] scalars = Chars.Scalars(text);
        for (int i = 0; i < scalars.Length; i++)
        {
            int c = scalars[i];
            // These are line feed through carriage return, NEL, and the line and paragraph
            // separators. Any line break means the text is not one line, so the gate fails at
            // once.
            if (c is >= 10 and <= 13 or 133 or 8232 or 8233) return false;
            // A comma or dot between two digits stays inside the word. So "2.5" or "1,5" is read
            // whole and never matches the marker "2" or "1".
            bool decimal_ = inWord && c is ',' or '.'
                && prev is >= '0' and <= '9' && i + 1 < scalars.Length
                && scalars[i + 1] is >= '0' and <= '9';
            if (IsWordScalar(c) || (c == '-' && inWord) || decimal_)
            {
                int lc = LowerScalar(c);
                if (!inWord)
                {
                    inWord = true;
                    // A word longer than any marker cannot be one; stop
                    // assembling it until it ends.
                    collecting = !(one && two) && MarkerFirsts.Contains(lc);
                }
                if (collecting)
                {
                    if (word.Count < 10) word.Add(lc); else collecting = false;
                }
            }
            else if (inWord) End();
            prev = c;
        }
        End();
        return one && two;
    }

    private static readonly HashSet<string> OneWords = new(new[] {
        "во-первых", "первых", "первое", "раз", "first", "firstly",
        "one", "1"});
    private static readonly HashSet<string> TwoWords = new(new[] {
        "во-вторых", "вторых", "второе", "два", "second", "secondly",
        "two", "2"});
    /// <summary>
    /// Needs OneWords and TwoWords to be initialized first, and MarkerFirsts below needs this
    /// array, so keep the three in this order.
    /// </summary>
    private static readonly (int[], bool)[] MarkerWords = OneWords.Select(w => (Chars.Scalars(w), true))
        .Concat(TwoWords.Select(w => (Chars.Scalars(w), false)))
        .ToArray();
    private static readonly HashSet<int> MarkerFirsts = new(MarkerWords.Select(m => m.Item1[0]));

    /// <summary>
    /// Lowers only ASCII and basic Cyrillic capitals plus Ё, which covers every marker word. Other
    /// scalars pass through unchanged.
    /// </summary>
    private static int LowerScalar(int v) =>
        v is >= 'A' and <= 'Z' or >= 0x0410 and <= 0x042F ? v + 32
        : v == 0x0401 ? 0x0451 : v;

    private static bool IsWordScalar(int v) => FlowText.IsWordScalar(v);
    private static bool IsSpace(int v) => FlowText.IsSpace(v);

    internal enum Kind { Word, Literal, Mark, Space }

    internal readonly struct LToken
    {
        public readonly Kind Kind;
        public readonly string Text;
        public readonly string Key;
        public LToken(Kind kind, string text)
        {
            Kind = kind; Text = text;
            Key = kind == Kind.Word ? WordKey.Of(text).Item1 : text;
        }
        public bool IsContent => Kind is Kind.Word or Kind.Literal;
        public bool IsSentenceEnd =>
            Kind == Kind.Mark && (IsFinal || Key == "…" || Key.StartsWith("..", StringComparison.Ordinal));
        public bool IsFinal =>
            Kind == Kind.Mark && Key is "." or "!" or "?";
        public bool IsClauseBreak =>
            Kind == Kind.Mark && (IsSentenceEnd || Key is "," or ":" or ";");
        public bool IsPause =>
            Kind == Kind.Mark && (IsClauseBreak || Key is ")" or "–" or "—" or "-");
        public bool IsQuote =>
            Kind == Kind.Mark && Key is "\"" or "'" or "«" or "»"
                or "‘" or "’" or "“" or "”" or "„";
    }

    internal static readonly Dictionary<string, int> RuAdverbs = new() {
        ["во-первых"] = 1, ["во-вторых"] = 2, ["в-третьих"] = 3,
        ["в-четвертых"] = 4, ["в-пятых"] = 5, ["в-шестых"] = 6,
        ["в-седьмых"] = 7, ["в-восьмых"] = 8, ["в-девятых"] = 9,
        ["в-десятых"] = 10,
    };
    internal static readonly Dictionary<string, int> RuNeuters = new() {
        ["первое"] = 1, ["второе"] = 2, ["третье"] = 3, ["четвертое"] = 4,
        ["пятое"] = 5, ["шестое"] = 6, ["седьмое"] = 7, ["восьмое"] = 8,
        ["девятое"] = 9, ["десятое"] = 10,
    };
    internal static readonly Dictionary<string, int> EnOrdinals = new() {
        ["first"] = 1, ["second"] = 2, ["third"] = 3, ["fourth"] = 4,
        ["fifth"] = 5, ["sixth"] = 6, ["seventh"] = 7, ["eighth"] = 8,
        ["ninth"] = 9, ["tenth"] = 10, ["firstly"] = 1, ["secondly"] = 2,
        ["thirdly"] = 3, ["fourthly"] = 4, ["fifthly"] = 5,
    };
    internal static readonly Dictionary<string, int> RuCardinals = new() {
        ["раз"] = 1, ["два"] = 2, ["три"] = 3, ["четыре"] = 4,
        ["пять"] = 5, ["шесть"] = 6, ["семь"] = 7, ["восемь"] = 8,
        ["девять"] = 9, ["десять"] = 10,
    };
    internal static readonly Dictionary<string, int> EnCardinals = new() {
        ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4,
        ["five"] = 5, ["six"] = 6, ["seven"] = 7, ["eight"] = 8,
        ["nine"] = 9, ["ten"] = 10,
    };
    private static readonly Dictionary<string, int> Digits = new() {
        ["1"] = 1, ["2"] = 2, ["3"] = 3, ["4"] = 4,
        ["5"] = 5, ["6"] = 6, ["7"] = 7, ["8"] = 8, ["9"] = 9, ["10"] = 10,
    };
    private static readonly HashSet<string> Months = FlowText.W(
        "января февраля марта апреля мая июня июля августа сентября октября ноября декабря число числа числу");
    private static readonly HashSet<string> NotAfterMarker = new(
        new[] { "and", "or", "nor", "but", "off", "up",
                "и", "или", "либо", "а", "но" });
    private static readonly HashSet<string> RuDatives = new(
        new[] { "мне", "нам", "тебе", "вам", "ему", "ей", "им" });
    private static readonly HashSet<string> RuModals = new(
        new[] { "нужно", "надо", "можно", "необходимо", "следует",
                "стоит", "придется", "пора", "нельзя", "предстоит" });
    private static readonly HashSet<string> RuNeuterExceptions = new(
        new[] { "нужно", "надо", "можно", "это", "мне", "нам", "тебе",
                "вам", "ему", "ей", "срочно", "обязательно", "сначала",
                "потом", "еще" });
    private static readonly HashSet<string> EnCounted = FlowText.W(@"time times place places day days week weeks month months year years thing things step steps person people one ones
half round rounds floor page pages chapter line lines item items row rows grade class choice name names date dates
prize priority priorities impression sight aid hand rate gear base lady world quarter season episode part parts
phase stage level option options point points reason reasons question questions issue issues problem rule rules
word words letter attempt try draft version edition generation term course meal cousin child kid son daughter wife
husband mate officer seat team rank glance look thought light minute hour hours game games set sets lesson lessons
grader graders degree love born string ever");
    private static readonly HashSet<string> ClauseAfterComma = new(
        new[] { "что", "который", "которое", "которая", "чем",
                "that", "which", "thing" });

    private static readonly HashSet<string> Leads =
        new(new[] { "и", "а", "and" });
    private static readonly HashSet<string> ItemConjunctions =
        new(new[] { "и", "а", "но", "and", "but" });
    private static readonly HashSet<string> Subordinators = FlowText.W(
        "что чтобы потому поскольку если хотя that because since although though if whether");

    internal enum Family { RuAdverb, RuNeuter, EnOrdinal, Number, Bare }

    internal readonly record struct Marker(
        Family Family, int Value, int First, int Last, int ItemStart,
        int? Lead, string? NextWord);
    internal sealed record ListFound(List<Marker> Markers, int End);

    /// <summary>
    /// True when the marker word is used as an ordinal in prose, as in "first time", "первое
    /// января" or "the second, which …", rather than as a list marker. The word checked must follow
    /// after exactly one space.
    /// </summary>
    private static bool Adjectival(Family family, int i, int last, List<LToken> tokens)
    {
        if (AdjacentWord(tokens, last) is int ni)
        {
            var next = tokens[ni];
            if (NotAfterMarker.Contains(next.Key)) return true;
            if (family == Family.RuNeuter
                && (Months.Contains(next.Key) || Chars.IsUpper(Chars.First(next.Text))
                    || ((next.Key.EndsWith('о') || next.Key.EndsWith('е') || next.Key.EndsWith("мя", StringComparison.Ordinal))
                        && !RuNeuterExceptions.Contains(next.Key))
                    || (Chars.Count(next.Key) >= 5
                        && (next.Key.EndsWith("ли", StringComparison.Ordinal) || next.Key.EndsWith("ла", StringComparison.Ordinal))))) return true;
            if (family == Family.EnOrdinal
                && (Chars.IsUpper(Chars.First(next.Text)) && next.Text != "I"
                    || next.Key == "of" || EnCounted.Contains(next.Key))) return true;
            if (family == Family.Number && EnCounted.Contains(next.Key)) return true;
            // "Первое нам надо …" stays a marker. A dative followed by anything other than a modal
            // or an infinitive-like ending, or by nothing, is read as prose.
            if (family == Family.RuNeuter && RuDatives.Contains(next.Key))
            {
                if (AdjacentWord(tokens, ni) is not int g) return true;
                string next2 = tokens[g].Key;
                bool verb = new[] { "ть", "ти", "чь", "ться", "тись" }
                    .Any(s => next2.EndsWith(s, StringComparison.Ordinal));
                if (!RuModals.Contains(next2) && !verb) return true;
            }
        }
        // A comma followed by a relative word, as in "первое, что …" or "first, which …", starts a
        // clause about the ordinal.
        if ((family == Family.RuNeuter || family == Family.EnOrdinal)
            && Next(tokens, last) is int ci && tokens[ci].Key == ","
            && Next(tokens, ci) is int n2
            && ClauseAfterComma.Contains(tokens[n2].Key)) return true;
        return false;
    }

    // A marker is a list item only when a lead-in or a clause/sentence
    // break precedes it; a bare numeral also needs a pause after it, so
    // articulated numbers and counted nouns cannot fire.
    private static ListFound? ListFind(List<LToken> tokens, bool ru, bool en)
    {
        var markers = new List<Marker>();
        int i = 0;
        while (i < tokens.Count)
        {
            if (tokens[i].Kind != Kind.Word || MarkerAt(i, tokens, ru, en) is not (var family, int value, int last))
            { i++; continue; }
            int first = i;
            i = last + 1;
            int? lead = null;
            var prevLead = Prev(tokens, first);
            if (prevLead is int pl && tokens[pl].Kind == Kind.Word && Leads.Contains(tokens[pl].Key))
            {
                lead = pl;
                prevLead = Prev(tokens, pl);
            }
            else if (prevLead is int pc && tokens[pc].Key == ","
                && Prev(tokens, pc) is int pp && tokens[pp].Kind == Kind.Word
                && Leads.Contains(tokens[pp].Key)
                && Prev(tokens, pp) is int pk && tokens[pk].IsClauseBreak)
            {
                lead = pp;
                prevLead = pk;
            }
            bool prevOk = prevLead is not int pb || tokens[pb].IsClauseBreak;
            int lastEnd = last + 1;
            // A pause right after the marker, such as the comma in "first," or the ")" in "1)", is
            // skipped so the item begins after it.
            if (Next(tokens, last) is int no && tokens[no].IsPause)
                lastEnd = no + 1;
            // A lead word such as "and" must itself follow something. A multi-word English phrase
            // such as "first of all" skips the adjective test, because that test looks at the word
            // after the phrase.
            if (prevOk && (prevLead != null || lead == null)
                && (family == Family.EnOrdinal && last != first || !Adjectival(family, first, last, tokens)))
            {
                if (family == Family.Bare
                    && (Next(tokens, last) is not int n || !tokens[n].IsPause))
                    continue;
                string? nextWord = AdjacentWord(tokens, last) is int nw ? tokens[nw].Key : null;
                markers.Add(new Marker(family, value, first, last, lastEnd, lead, nextWord));
            }
        }
        for (int i2 = 0; i2 < markers.Count; i2++)
        {
            var m = markers[i2];
            if (m.Value != 1) continue;
            var family = m.Family;
            // A same-family marker before the "1", as in "second … first", drops the whole text,
            // not only this candidate.
            for (int p = 0; p < i2; p++)
                if (markers[p].Family == family) return null;
            var sequence = new List<Marker> { m };
            for (int j = i2 + 1; j < markers.Count; j++)
            {
                if (markers[j].Family != family) continue;
                // A gap or a repeat in the count, such as first then third, also rejects the text.
                // Markers of other families are passed over.
                if (markers[j].Value != sequence.Count + 1) return null;
                sequence.Add(markers[j]);
            }
            if (sequence.Count < 2) continue;
            if (m.Lead != null) continue;
            // The opening marker needs a sentence end, colon or semicolon before it, or nothing at
            // all. Later items may follow a comma.
            if (Prev(tokens, m.First) is int pb
                && !(tokens[pb].IsSentenceEnd || tokens[pb].Key is ":" or ";"))
                continue;
            if (family == Family.Bare)
            {
                // Bare numerals form a list only when the "one" or "1" comes right after a colon,
                // spaces aside.
                if (Prev(tokens, m.First) is not int pc || tokens[pc].Key != ":")
                    continue;
                // After a colon, an item that opens with a conjunction
                // is running prose, not a list item.
                if (sequence.Any(s => { for (int k = s.ItemStart; k < tokens.Count; k++)
                    if (tokens[k].IsContent)
                        return ItemConjunctions.Contains(tokens[k].Key); return false; })) continue;
            }
            // Every item opening with the same word is a repeated
            // sentence frame, not a list.
            if (m.NextWord is string nw && !SameWordExempt.Contains(nw)
                && sequence.All(x => x.NextWord == nw)) return null;
            // The list runs to the first ".", "!" or "?" after the last item starts. Without one
            // it runs to the end of the text.
            int end = sequence[^1].ItemStart;
            while (end < tokens.Count && !tokens[end].IsFinal) end++;
            if (end < tokens.Count) end++;  // include the sentence mark
            return new ListFound(sequence, end);
        }
        return null;
    }

    private static string? Render(ListFound list, List<LToken> tokens)
    {
        var markers = list.Markers;
        int end = list.End;
        int start = markers[0].First;
        // A quote mark anywhere in the list span leaves the text unchanged.
        for (int i = start; i < end; i++)
            if (tokens[i].IsQuote) return null;
        var lines = new List<string>();
        var body = tokens.Take(start).ToList();
        while (body.Count > 0 && body[^1].Kind == Kind.Space) body.RemoveAt(body.Count - 1);
        if (body.Count > 0)
        {
            var lastBodyToken = body.LastOrDefault(t => t.IsContent);
            if (!lastBodyToken.IsContent) return null;  // nothing before the list
            // An intro ending on "that" or "что" is a sentence running on into the items, not a
            // heading.
            if (Subordinators.Contains(lastBodyToken.Key)) return null;  // a clause, not an intro
            // Trailing commas, dashes, dots and ellipses are dropped before the colon is added, so
            // "Plan for today. First, …" gives "Plan for today:".
            while (body.Count > 0)
            {
                var t = body[^1];
                if (t.Kind != Kind.Space && !(t.Kind == Kind.Mark &&
                    (t.Key is "," or "-" or "." or ";" or "–" or "—" or "…" || t.Key.StartsWith("..", StringComparison.Ordinal))))
                    break;
                body.RemoveAt(body.Count - 1);
                while (body.Count > 0 && body[^1].Kind == Kind.Space) body.RemoveAt(body.Count - 1);
            }
            if (body.Count == 0) return null;
            string intro = string.Concat(body.Select(t => t.Text));
            var lastTok = body[^1];
            // An intro ending in ":", "?" or "!" keeps its mark; any other ending gets a colon.
            if (!(lastTok.Kind == Kind.Mark && lastTok.Key is ":" or "?" or "!")) intro += ":";
            lines.Add(intro);
        }
        for (int i = 0; i < markers.Count; i++)
        {
            var m = markers[i];
            // An item stops where the next marker's lead word begins, so the "and" in "…, and
            // second …" is not kept on the previous item.
            int itemEnd = i + 1 < markers.Count ? (markers[i + 1].Lead ?? markers[i + 1].First) : end;
            if (m.ItemStart > itemEnd) return null;
            var item = tokens.Skip(m.ItemStart).Take(itemEnd - m.ItemStart).ToList();
            while (item.Count > 0 && (item[0].Kind == Kind.Space
                || (item[0].Kind == Kind.Mark && item[0].IsPause))) item.RemoveAt(0);
            while (item.Count > 0 && (item[^1].Kind == Kind.Space
                || (item[^1].Kind == Kind.Mark && item[^1].Key is "," or ";" or ":" or "–" or "—" or "-"))) item.RemoveAt(item.Count - 1);
            int words = item.Count(t => t.IsContent);
            // An empty item, or one with more than MaxItemWords content tokens, leaves the whole
            // text as dictated.
            if (words < 1 || words > MaxItemWords) return null;
            string text = string.Concat(item.Select(t => t.Text));
            var starter = item.FirstOrDefault(t => t.IsContent);
            // Only an all-lowercase word is capitalised; a word with its own capitals, and any
            // literal, keep their casing. The slice skips the whole first scalar, which may be two
            // UTF-16 units.
            if (starter.IsContent && starter.Kind == Kind.Word && starter.Text == Chars.Lower(starter.Text))
            {
                var sc = Chars.Of(text);
                if (sc.Length > 0 && Chars.IsLetter(sc[0])) text = Chars.Upper(sc[0]) + text[sc[0].Length..];
            }
            lines.Add($"{i + 1}. {text}");
        }
        string tail = Chars.TrimSpaces(string.Concat(tokens.Skip(end).Select(t => t.Text)));
        // Text after the list's closing sentence stays on a line of its own.
        if (tail.Length > 0) lines.Add(tail);
        return string.Join("\n", lines);
    }

    internal static List<LToken> Lex(string s)
    {
        var st = new ScalarText(s);
        int[] raw = st.U;
        var tokens = new List<LToken>(raw.Length / 3 + 4);

        {
            int i = 0;
            while (i < raw.Length)
            {
                int start = i;
                if (IsSpace(raw[i])) { while (i < raw.Length && IsSpace(raw[i])) i++; tokens.Add(new LToken(Kind.Space, st.Sub(start, i))); continue; }
                while (i < raw.Length && !IsSpace(raw[i])) i++;
                Chunk(st, start, i, tokens);
            }
        }
        return tokens;
    }

    // A run between spaces: marks around one word or literal.
    private static void Chunk(ScalarText st, int start, int end, List<LToken> tokens)
    {
        int[] raw = st.U;
        int lo = start, hi = end;
        while (lo < hi && !IsWordScalar(raw[lo])) lo++;
        while (hi > lo && !IsWordScalar(raw[hi - 1])) hi--;
        Marks(st, start, lo, tokens);
        if (lo < hi)
        {
            // Inside a chunk, only a single apostrophe or hyphen between two word scalars keeps it
            // a Word. "во-первых" and "don't" are words, while "a--b" is a Literal.
            bool isWord = true;
            for (int j = lo; j < hi; j++)
            {
                if (IsWordScalar(raw[j])) continue;
                bool joiner = raw[j] is '\'' or '-' or '’';
                if (!joiner || j <= lo || j + 1 >= hi
                    || !IsWordScalar(raw[j - 1]) || !IsWordScalar(raw[j + 1]))
                {
                    isWord = false;
                    break;
                }
            }
            tokens.Add(new LToken(isWord ? Kind.Word : Kind.Literal, st.Sub(lo, hi)));
        }
        Marks(st, hi, end, tokens);
    }

    // punctuation run: a "..." folds into one mark
    private static void Marks(ScalarText st, int lo, int hi, List<LToken> tokens)
    {
        int[] raw = st.U;
        for (int p = lo; p < hi; )
        {
            int q = p + 1;
            // Every other mark scalar becomes its own token, so "?!" gives two marks. A run of
            // dots gives one mark.
            if (raw[p] == '.') while (q < hi && raw[q] == '.') q++;
            tokens.Add(new LToken(Kind.Mark, st.Sub(p, q)));
            p = q;
        }
    }

    private static int? Next(List<LToken> tokens, int i)
    {
        int j = i + 1;
        while (j < tokens.Count && tokens[j].Kind == Kind.Space) j++;
        return j < tokens.Count ? j : null;
    }
    private static int? Prev(List<LToken> tokens, int i)
    {
        int j = i - 1;
        while (j >= 0 && tokens[j].Kind == Kind.Space) j--;
        return j >= 0 ? j : null;
    }
    /// <summary>
    /// Only one plain space counts as adjacent. A comma, a second space or a line break between the
    /// two words breaks the pair.
    /// </summary>
    private static int? AdjacentWord(List<LToken> tokens, int i) =>
        i + 2 < tokens.Count && tokens[i + 1].Kind == Kind.Space && tokens[i + 1].Text == " "
        && tokens[i + 2].Kind == Kind.Word ? i + 2 : null;

    private static (Family family, int value, int last)? MarkerAt(
        int i, List<LToken> tokens, bool ru, bool en)
    {
        string key = tokens[i].Key;
        // Any Cyrillic letter sends the word to the Russian tables, so one key is never matched
        // against both languages.
        bool cyrillic = key.Any(c => c is >= '\u0400' and <= '\u04FF');

        if (cyrillic && ru)
        {
            if (RuAdverbs.TryGetValue(key, out int v)) return (Family.RuAdverb, v, i);
            // A split "во первых" or "в третьих" is joined with a hyphen and looked up again. The
            // marker then ends on the second word.
            if (key is "во" or "в")
                if (AdjacentWord(tokens, i) is int j
                    && RuAdverbs.TryGetValue(key + "-" + tokens[j].Key, out int v2)) return (Family.RuAdverb, v2, j);
            if (RuNeuters.TryGetValue(key, out int v3))
            {
                // "первое и главное" is taken as one marker that ends on its third word.
                if (v3 == 1)  // «главное и первое»
                    if (AdjacentWord(tokens, i) is int g && tokens[g].Key == "и"
                        && AdjacentWord(tokens, g) is int h && tokens[h].Key == "главное")
                        return (Family.RuNeuter, 1, h);
                return (Family.RuNeuter, v3, i);
            }
            if (RuCardinals.TryGetValue(key, out int v4)) return (Family.Bare, v4, i);
        }
        else if (!cyrillic && en)
        {
            if (EnOrdinals.TryGetValue(key, out int v))
            {
                if (AdjacentWord(tokens, i) is int j)
                {
                    string next = tokens[j].Key;
                    // Phrases such as "first of all", "first off" and "first and foremost" are
                    // taken whole, so last points at the phrase's final word.
                    if (next == "of" && AdjacentWord(tokens, j) is int h && tokens[h].Key == "all")
                        return (Family.EnOrdinal, v, h);
                    if (key == "first" && next is "off" or "up") return (Family.EnOrdinal, 1, j);
                    if (key == "first" && next == "and" && AdjacentWord(tokens, j) is int hh && tokens[hh].Key == "foremost") return (Family.EnOrdinal, 1, hh);
                }
                return (Family.EnOrdinal, v, i);
            }
            // "number one" or "number 2" forms its own family. Unlike a bare numeral, it needs no
            // pause or colon.
            if (key == "number" && AdjacentWord(tokens, i) is int j2
                && (EnCardinals.TryGetValue(tokens[j2].Key, out int nv) || Digits.TryGetValue(tokens[j2].Key, out nv))) return (Family.Number, nv, j2);
            if (EnCardinals.TryGetValue(key, out int v3)) return (Family.Bare, v3, i);
        }
        // Digits count under either language.
        if ((ru || en) && Digits.TryGetValue(key, out int v5)) return (Family.Bare, v5, i);
        return null;
    }
}
