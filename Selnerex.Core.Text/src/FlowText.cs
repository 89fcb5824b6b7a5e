using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Selnerex.Core.Text;

/// <summary>Removes Russian and English filler speech, hesitations, and backtracks. Tokens stay
/// as written and are edited in place, so the rendering keeps its spacing.</summary>
internal sealed partial class FlowText
{
    public TokenList t;
    private readonly bool ru, en;

    public bool Edited;
    /// <summary>
    /// Each static table is built on first use and then shared by all instances.
    /// </summary>
    private static HashSet<string>? latinOpeners;

    private static HashSet<string>? extraFillerPhrases;
    private static Dictionary<string, Filler[]>? fillersByFirst;
    private static Dictionary<string, Filler[]>? allFillersByFirst;
    private static HashSet<string>? clauseOpeners;
    private static HashSet<string>? stutters;
    private static Dictionary<string, Command[]>? commandsByFirst;
    private static HashSet<char>? ordinalInitials;
    private static HashSet<string>? votKeepsBefore;
    private static HashSet<string>? danglingWords;
    private static HashSet<string>? unfinishedWords;
    private static Dictionary<string, SignalUnitEntry[]>? signalUnits;
    private static string[][]? commandPhrases;
    private static HashSet<string>? spokenCommands;
    private static HashSet<string>? valueTails;
    private static HashSet<string>? quantities;
    private const int Reach = 16;
    private static HashSet<string>? notContent;
    private static HashSet<string>? correctionBlockers;
    private static HashSet<string>? afterCorrection;
    private static HashSet<string>? tallyWords;

    public bool ExtraFillers = true;
    public bool ExtraBacktrack = true;

    // Whether the text starts a sentence at all; defaults on.
    public bool StartsText = true;
    /// <summary>
    /// The ru and en flags decide which script's words may be edited at all.
    /// </summary>
    public FlowText(string s, bool ru, bool en)
    {
        this.ru = ru;
        this.en = en;
        t = Lex(s);
    }

    public string Rendered
    {
        get
        {
            var b = new StringBuilder();
            // Lex assigns every scalar to exactly one token. Before any edit this returns the
            // input unchanged.
            for (var i = 0; i < t.Count; i++) b.Append(t[i].Text);
            return b.ToString();
        }
    }

    /// <summary>
    /// Splits on any whitespace and drops empty entries; repeated words collapse in the set.
    /// </summary>
    internal static HashSet<string> W(string words) => new(words.Split(new[] { ' ', '\n', '\r', '\t' },
        System.StringSplitOptions.RemoveEmptyEntries));
    private static bool IsOpener(int c) => c is 34 or 39 or 40 or 91 or 123 or 171 or 8216 or 8220 or 8222;
    private static bool IsCloser(int c) => c is 33 or 34 or 39 or 41 or 44 or 46 or 58 or 59 or 63
        or 93 or 125 or 187 or 8217 or 8221 or 8230;
    // Whether a scalar can be part of a word.
    internal static bool IsWordScalar(int v) => v < 0x80
        ? v is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
        : (v is >= 0x400 and <= 0x4FF
           || Chars.Category(v) is UnicodeCategory.LowercaseLetter or UnicodeCategory.UppercaseLetter
               or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
               or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
               or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber);
    /// <summary>
    /// The unsigned subtraction folds the tab-to-carriage-return range into one test: values below
    /// tab wrap to large numbers, so only scalars 9 to 13 pass. The Cyrillic block is never
    /// whitespace and skips the lookup.
    /// </summary>
    internal static bool IsSpace(int v) => v < 0x80
        ? v is ' ' || (uint)(v - '\t') <= '\r' - '\t'
        : v is not (>= 0x400 and <= 0x4FF) && Chars.IsWhiteSpaceScalar(v);

    private static TokenList Lex(string s)
    {
        var st = new ScalarText(s);
        var u = st.U;
        int n = u.Length;
        // This is only a starting capacity, and the list grows past it. 30 scalars reserve 14
        // slots.
        var tokens = new TokenList(n / 3 + 4);
        int i = 0;
        while (i < n)
        {
            // A code span is opaque: nothing inside it is edited. Characters attached after it
            // stay in the same literal.
            if (u[i] == '`')
            {
                var close = System.Array.IndexOf(u, '`', i + 1);
                if (close >= 0)
                {
                    // Characters stuck to the closing backtick stay with the span, so "`x`." keeps
                    // its period.
                    var end = close + 1;
                    while (end < n && !IsSpace(u[end])) end++;
                    tokens.Add(new Token(TokenKind.Literal, st.Sub(i, end)));
                    i = end;
                    continue;
                }
            }
            if (IsSpace(u[i]))
            {
                int j = i;
                bool paragraph = false;
                while (j < n && IsSpace(u[j]))
                {
                    if (!paragraph)
                        paragraph = u[j] is '\n' or '\r' or (>= 0x2028 and <= 0x2029); // line and paragraph separators
                    j++;
                }
                tokens.Add(new Token(paragraph ? TokenKind.Newline : TokenKind.Space, st.Sub(i, j)));
                i = j;
                continue;
            }
            // An unmatched backtick also lands here, because the run stops at once on it. The run
            // up to the next space then becomes one literal.
            int e = i;
            while (e < n && !IsSpace(u[e]) && u[e] != '`') e++;
            // A backtick inside the run makes the whole run, up to the next space, one literal.
            if (e < n && u[e] == '`')
            {
                while (e < n && !IsSpace(u[e])) e++;
                tokens.Add(new Token(TokenKind.Literal, st.Sub(i, e)));
                i = e;
                continue;
            }
            Chunk(st, i, e, tokens);
            i = e;
        }
        return tokens;
    }

    private static void Chunk(ScalarText st, int start, int end, TokenList tokens)
    {
        var u = st.U;
        int lo = start;
        // Openers are peeled first. A run made only of quotes, which are both openers and closers
        // (34 and 39), becomes opener marks.
        while (lo < end && IsOpener(u[lo]))
        {
            tokens.Add(new Token(TokenKind.Mark, st.Sub(lo, lo + 1)));
            lo++;
        }
        int hi = end;
        while (hi > lo && IsCloser(u[hi - 1])) hi--;
        if (lo < hi)
        {
            bool hasWord = false;
            for (int k = lo; k < hi; k++) if (IsWordScalar(u[k])) { hasWord = true; break; }
            if (!hasWord) Marks(st, lo, hi, tokens);
            else
            {
                // "don't" and "Avenue-49" are words; a mixed word such as "a--b" is kept as a literal.
                bool inner = true;
                for (int k = lo; k < hi; k++)
                {
                    int c = u[k];
                    // Each apostrophe or hyphen needs word scalars on both sides, so "a--b" fails
                    // because each hyphen touches the other.
                    if (!IsWordScalar(c)
                        && !(c is '\'' or '-' or '\u2019' && k > lo && k + 1 < hi
                             && IsWordScalar(u[k - 1]) && IsWordScalar(u[k + 1])))
                    {
                        inner = false;
                        break;
                    }
                }
                tokens.Add(new Token(inner ? TokenKind.Word : TokenKind.Literal, st.Sub(lo, hi)));
            }
        }
        Marks(st, hi, end, tokens);
    }
    // Runs of dots are kept whole, so "..." stays one mark.
    private static void Marks(ScalarText st, int lo, int hi, TokenList tokens)
    {
        var u = st.U;
        for (int i = lo; i < hi;)
        {
            int e = i + 1;
            if (u[i] == '.') while (e < hi && u[e] == '.') e++;
            tokens.Add(new Token(TokenKind.Mark, st.Sub(i, e)));
            i = e;
        }
    }
    private int? Prev(int i)
    {
        int k = i - 1;
        while (k >= 0 && t[k].Kind == TokenKind.Space) k--;
        return k < 0 ? null : k;
    }

    private int? Next(int i)
    {
        int k = i + 1;
        while (k < t.Count && t[k].Kind == TokenKind.Space) k++;
        return k >= t.Count ? null : k;
    }

    private int? WordBefore(int i) => Prev(i) is int k && t[k].Kind == TokenKind.Word ? k : null;

    private int? WordAfter(int i) => Next(i) is int k && t[k].Kind == TokenKind.Word ? k : null;

    private bool SentenceStart(int i)
    {
        if (Prev(i) is not int p) return true; // start of text
        var stop = t[p];
        if (stop.Kind == TokenKind.Newline) return true; // line break
        // An ellipsis separates phrases, not sentences: what follows it starts one only if it
        // is capitalised.
        if (stop.IsEllipsis) return t[i].StartsUpper;
        if (stop.IsTerminal) return true;
        // An opening mark takes its status from what precedes it, so the quote in ". «Эм" starts a
        // sentence.
        return stop.IsOpening && SentenceStart(p);
    }

    // The filler's own script decides, not what its neighbours are.
    private bool Applies(in Token tok) => tok.Kind == TokenKind.Word && (tok.Cyrillic ? ru : en);

    // Whether the words stand in a row from i, each separated by exactly one space; returns the
    // index of the last one. "i mean" with a line break between the words is two thoughts.
    private int? Phrase(string[] words, int i)
    {
        int k = i;
        for (int w = 0; w < words.Length; w++)
        {
            if (k >= t.Count || t[k].Kind != TokenKind.Word || t[k].Key != words[w] || !Applies(t[k]))
                return null;
            if (w == words.Length - 1) return k;
            // Exactly one ASCII space is allowed between words. A double space, another whitespace
            // scalar or a punctuation mark breaks the phrase.
            if (k + 2 >= t.Count || t[k + 1].Kind != TokenKind.Space || t[k + 1].Text != " ") return null;
            k += 2;
        }
        return null;
    }

    // A word or a literal.
    private bool IsContent(int k) => t[k].Kind is TokenKind.Word or TokenKind.Literal;

    // A filler that opened its sentence gives its capital to the next word, if that word is all
    // lower case. Across scripts only with ExtraFillers, and only onto a Cyrillic word or a Latin
    // sentence opener.
    private void CarryCapital(Token removed, int i)
    {
        if (!removed.StartsUpper) return;
        // After a removal the token at i may be a space, so the search restarts from i.
        int? next = i < t.Count && t[i].Kind == TokenKind.Word ? i : Next(i - 1);
        // A word with any capital already keeps its own casing.
        if (next is not int k || k >= t.Count || t[k].Kind != TokenKind.Word || !t[k].AllLower) return;
        bool opener = ExtraFillers && (t[k].Cyrillic || LatinOpeners.Contains(t[k].Key));
        if (t[k].Cyrillic != removed.Cyrillic && !opener) return;
        Capitalize(k);
    }

    private static HashSet<string> LatinOpeners =>
        latinOpeners ??= new(Determiners.Concat(new[] { "we", "you", "he", "she", "it", "they", "there" }));

    private void Capitalize(int k)
    {
        var first = Chars.First(t[k].Text);
        if (first is null || !Chars.IsLower(first)) return;
        t[k].Text = Chars.Upper(first) + t[k].Text.Substring(first.Length);
        Edited = true;
    }
    // A hesitation sound: э, эм, ммм, хм and their drawn-out forms, dash-joined runs of э, and
    // uh, um, hm, mmm, er, erm.
    internal static bool IsHesitation(in Token tok)
    {
        string k = tok.Key;
        if (k.Length == 0) return false;
        int h = Chars.FirstScalar(k);
        // Cheap rejection on the first scalar before the length and run checks.
        if (!(h is 'e' or 'h' or 'm' or 'u' or 'м' or 'х' or 'э')) return false;
        // A word longer than 12 scalars is never treated as a drawn-out sound.
        if (Chars.Scalars(k).Length > 12) return false;
        var s = Chars.Of(k);

        // Runs of the given letters in order, each at least as long as its minimum.
        bool Runs(params (string Letter, int Min)[] runs)
        {
            int at = 0;
            foreach (var (letter, min) in runs)
            {
                int count = 0;
                while (at < s.Length && s[at] == letter) { at++; count++; }
                if (count < min) return false;
            }
            // The whole key must be used up, so "umbrella" fails even though it opens with "um".
            return at == s.Length;
        }

        if (tok.Cyrillic)
        {
            if (s.Contains("-"))
                return Chars.Split(k, '-').All(p => p.Length > 0 && Chars.Of(p).All(c => c == "э"));
            // Matches э+, э+м+, м{3,} and х+м+. "мм" is not a hesitation because three м are
            // needed.
            return Runs(("э", 1)) || Runs(("э", 1), ("м", 1)) || Runs(("м", 3)) || Runs(("х", 1), ("м", 1));
        }
        // An all-capital word of more than one letter is an acronym, not a sound.
        if (Chars.Of(tok.Text) is { Length: > 1 } upper && upper.All(Chars.IsUpper)) return false;
        if (k == "er" && s.Length == 2 || k == "erm" && s.Length == 3) return true;
        // Matches u+h+m*, u+m+, h+m+ and m{3,}. "hm" matches; "mm" does not.
        return Runs(("u", 1), ("h", 1), ("m", 0)) || Runs(("u", 1), ("m", 1)) || Runs(("h", 1), ("m", 1))
            || Runs(("m", 3));
    }

    private bool BesideLetterName(int i) =>
        WordBefore(i) is int a && LetterNames.Contains(t[a].Key)
        || WordAfter(i) is int b && LetterNames.Contains(t[b].Key);

    // Speech about the sound itself is not a hesitation.
    private bool IsSpokenSound(int i)
    {
        // quoted: «э», "м"
        if (i > 0 && t[i - 1].Kind == TokenKind.Mark && i + 1 < t.Count && t[i + 1].Kind == TokenKind.Mark
            && (t[i - 1].IsOpening || t[i - 1].IsStraightQuote) && (t[i + 1].IsClosing || t[i + 1].IsStraightQuote))
            return true;
        if (WordBefore(i) is int a && NamedLetter.Contains(t[a].Key)) return true;
        // a letter name beside another letter name
        if (LetterNames.Contains(t[i].Key) && BesideLetterName(i)) return true;
        if (WordBefore(i) is int b && Next(i) is int c && t[c].IsTerminal && !t[c].IsEllipsis
            && LetterNames.Contains(t[i].Key)) return true; // a letter name after a word and before a sentence end
        // "Э." as a letter followed by a capitalised word that is not a frequent one.
        if (t[i].Text == "Э" && i + 1 < t.Count && t[i + 1].Kind == TokenKind.Mark && t[i + 1].Key == ".")
        {
            if (WordAfter(i + 1) is int w && t[w].StartsUpper && !FrequentWords.Contains(t[w].Key)) return true;
        }
        return false;
    }

    public void DropHesitations()
    {
        // A candidate that cannot be removed is stepped past.
        for (int i = 0; i < t.Count;)
        {
            if (!Applies(t[i]) || !IsHesitation(t[i]) || IsSpokenSound(i)) { i++; continue; }
            // The returned index is scanned again, since another filler may now sit there.
            i = RemoveFiller(i, i, FillerKind.Hesitation) is int p ? p : i + 1;
        }
    }

    private static HashSet<string> ExtraFillerPhrases =>
        extraFillerPhrases ??= new(ExtraRuFillers.Concat(ExtraEnFillers).Select(f => f.Joined));

    private static Dictionary<string, Filler[]> Group(IEnumerable<Filler> fillers) =>
        fillers.GroupBy(f => f.Words[0]).ToDictionary(g => g.Key, g => g.ToArray());

    private static Dictionary<string, Filler[]> FillersByFirst =>
        fillersByFirst ??= Group(RuFillers.Concat(EnFillers));

    private static Dictionary<string, Filler[]> AllFillersByFirst =>
        allFillersByFirst ??= Group(ExtraRuFillers.Concat(ExtraEnFillers).Concat(RuFillers).Concat(EnFillers));

    /// <summary>Stock filler phrases: every phrase starting with the current word is tried, and
    /// the first one that can be removed is.</summary>
    public void DropParentheticals()
    {
        for (int i = 0; i < t.Count;)
        {
            if (t[i].Kind != TokenKind.Word || !Applies(t[i])
                || !(ExtraFillers ? AllFillersByFirst : FillersByFirst).TryGetValue(t[i].Key, out var fillers))
            {
                i++;
                continue;
            }
            int? next = null;
            foreach (var f in fillers)
            {
                if (Phrase(f.Words, i) is not int p) continue;
                // Mid-sentence beside a comparative, "короче" is itself a comparative.
                if (f.Joined == "короче" && !SentenceStart(i) && BesideComparative(i)) continue;
                // An "i mean" that may introduce a correction stays.
                if (f.Joined == "i mean" && MayCorrect(i, p)) continue;
                bool extraFiller = ExtraFillerPhrases.Contains(f.Joined);
                if (extraFiller && !ExtraFillerGoes(f.Joined, i, p)) continue;
                next = RemoveFiller(i, p, f.Kind, extraFiller);
                if (next is not null) break;
            }
            // Fillers are tried in table order, and the first one that can be removed wins.
            i = next is int n ? n : i + 1;
        }
    }

    // Whether the phrase from first to last stands between pauses and may introduce a
    // correction of something said earlier in the same sentence.
    private bool MayCorrect(int first, int last)
    {
        if (Prev(first) is not int before || !(t[before].IsSoft || t[before].IsTerminal)) return false;
        if (Next(last) is not int after || !t[after].IsSoft || Next(after) is null) return false;
        var earlier = new List<int>();
        int g = before;
        while (g > 0)
        {
            g--;
            if (t[g].Kind == TokenKind.Newline || t[g].IsTerminal) break;
            if (t[g].Kind == TokenKind.Word && !IsHesitation(t[g]) || t[g].Kind == TokenKind.Literal) earlier.Add(g);
        }
        if (earlier.Count == 0) return false;
        // Indices were collected walking backwards, so the first is the closest to the phrase.
        int nearest = earlier[0];
        // With a comma before, pauses on both sides and any earlier content are enough. After a
        // sentence end, the scan above covered the previous sentence, so the word said next must
        // echo it.
        if (t[before].IsSoft) return true;
        if (WordAfter(after) is not int said) return false;
        string key = Base(t[said].Key);
        if (earlier.Any(x => t[x].Kind == TokenKind.Word && Base(t[x].Key) == key)) return true;
        if (Value(nearest) is not ValueKind kind) return false;
        if (Value(said) == kind) return true;
        return IsPreposition(t[said].Key) && WordAfter(said) is int then && Value(then) == kind;
    }

    private static bool IsComparative(string w) =>
        Comparatives.Contains(w)
        || Chars.Count(w) >= 6 && w.EndsWith("ее", System.StringComparison.Ordinal) && !FrequentWords.ContainsLowercase(w);

    private bool BesideComparative(int i)
    {
        int? Word(int? start, System.Func<int, int?> step)
        {
            if (start is not int k) return null;
            // One soft mark is looked past on either side.
            if (t[k].IsSoft)
            {
                if (step(k) is not int beyond) return null;
                k = beyond;
            }
            return t[k].Kind == TokenKind.Word ? k : null;
        }
        return Word(Prev(i), Prev) is int a && IsComparative(t[a].Key)
            || Word(Next(i), Next) is int b && IsComparative(t[b].Key);
    }

    private int? RemoveFiller(int first, int last, FillerKind kind, bool extraFiller = false)
    {
        int count = t.Count;
        var next = RemoveFillerCore(first, last, kind, extraFiller);
        // A null result changes nothing, so a change in count means tokens were removed.
        if (t.Count != count) Edited = true;
        return next;
    }

    private int? RemoveFillerCore(int first, int last, FillerKind kind, bool extraFiller)
    {
        int? before = Prev(first);
        int? after = Next(last);
        bool softBefore = before is int pb && t[pb].IsSoft;
        bool softAfter = after is int na && t[na].IsSoft;
        bool start = SentenceStart(first);
        bool end = after is not int ne || t[ne].Kind == TokenKind.Newline || t[ne].IsTerminal || t[ne].IsClosing;
        Token removed = t[first];
        int words = 0;
        for (int k = first; k <= last; k++) if (t[k].Kind == TokenKind.Word) words++;
        // Counts this filler's words plus those of fillers just removed before it. If a two-word
        // filler left AfterFillers = 2 on the next word and that word is a one-word filler, the
        // result is 3.
        int cluster = removed.AfterFillers + words;

        // Between two commas.
        if (softBefore && softAfter && before is int left && after is int right
            && (kind != FillerKind.StartOnly || start) && kind != FillerKind.StartOrEnd)
        {
            if (start)
            {
                t.RemoveRange(first, right + 1);
                CarryCapital(removed, first);
                MarkAfterFiller(first, cluster);
                return first;
            }
            bool keep = extraFiller
                ? ExtraFillerComma(left, right) ?? (KeepComma(left, right) && !SplitsObject(left, right))
                : KeepComma(left, right);
            if (keep)
            {
                t.RemoveRange(first, right + 1);
                return first;
            }
            // "a, well, b" becomes "a b": both commas go along with the filler.
            t.RemoveRange(left, right + 1);
            // A space is inserted only when the join would otherwise glue two non-space tokens
            // together.
            if (left < t.Count && left > 0 && t[left - 1].Kind != TokenKind.Space && t[left].Kind != TokenKind.Space)
                t.Insert(left, Token.Space);
            return left;
        }
        // At the start of a sentence, before a comma.
        if (start && softAfter && after is int comma && kind != FillerKind.BetweenOnly)
        {
            t.RemoveRange(first, comma + 1);
            CarryCapital(removed, first);
            MarkAfterFiller(first, cluster);
            return first;
        }
        // After a comma, at the end of a sentence.
        if (softBefore && end && kind is FillerKind.Hesitation or FillerKind.Anywhere or FillerKind.StartOrEnd
            && before is int soft)
        {
            // "fine, um." becomes "fine.": the cut starts at the comma and leaves the sentence
            // end.
            t.RemoveRange(soft, last + 1);
            return soft;
        }
        // Outside comma contexts only hesitations are removed; other kinds are left for the caller
        // to step past.
        if (kind != FillerKind.Hesitation) return null;
        // A hesitation forming a whole sentence, as in "Um. Next", takes its full stop with it. An
        // ellipsis stays, because it only separates phrases.
        if (start && after is int stop && t[stop].IsTerminal && !t[stop].IsEllipsis)
        {
            t.RemoveRange(first, stop + 1);
            CarryCapital(removed, first);
            MarkAfterFiller(first, cluster);
            return first;
        }
        t.RemoveRange(first, last + 1);
        if (start)
        {
            CarryCapital(removed, first);
            MarkAfterFiller(first, cluster);
        }
        return first;
    }

    private void MarkAfterFiller(int i, int cluster)
    {
        int k = i;
        while (k < t.Count && t[k].Kind == TokenKind.Space) k++;
        // The count is recorded only when a word follows, so a later filler can add to it.
        if (k < t.Count && t[k].Kind == TokenKind.Word) t[k].AfterFillers = cluster;
    }

    // Whether cutting a filler between commas at l and r keeps the first comma.
    private bool KeepComma(int l, int r)
    {
        // A conjunction after the filler needs the comma, as in "a, well, and b".
        if (WordAfter(r) is int a && CommaConjunctions.Contains(t[a].Key)) return true;
        if (WordAfter(r) is int b && Applies(t[b]) && Phrase(new[] { "i", "mean" }, b) is int c && MayCorrect(b, c))
            return true;
        // With no word before the left comma, that comma is kept.
        if (WordBefore(l) is not int d) return true;
        if (CommaInterjections.Contains(t[d].Key)) return true;
        // Latin words, bound words and frequent words lose the comma.
        if (!t[d].Cyrillic || Bound.Contains(t[d].Key) || FrequentWords.Contains(t[d].Key)) return false;
        return !Subject(d, r);
    }

    internal static bool IsAdjective(string w) =>
        Chars.Count(w) >= 3
        && new[] { "ый", "ий", "ой", "ая", "яя", "ое", "ее", "ые", "ие" }
            .Any(s => w.EndsWith(s, System.StringComparison.Ordinal));

    internal static bool IsAddress(string w)
    {
        if (w is "ты" or "вы" or "давай" or "давайте" or "пожалуйста" or "пойдем" or "идем") return true;
        // "смотри" counts as address; words ending in "ли" do not.
        if (w.EndsWith('и')) return !w.EndsWith("ли", System.StringComparison.Ordinal);
        return new[] { "ите", "йте", "ай", "яй", "ей", "уй", "ешь", "ишь", "ься", "йся" }
                   .Any(s => w.EndsWith(s, System.StringComparison.Ordinal))
               || w.EndsWith('ь') && !w.EndsWith("ть", System.StringComparison.Ordinal);
    }

    internal static bool MayBeVerb(string w) =>
        IsAddress(w) || VerbSuffixes.Any(s => w.EndsWith(s, System.StringComparison.Ordinal));
}
