/*
 * Decides whether a spoken backtrack command ("зачеркни" or "scratch that") inside the shared
 * token list t should count as a correction, and which tokens it removes. BareBacktrack runs a
 * chain of lexical guards around the command bounded by tokens a..b. It then finds the taken-back
 * text with TakenBack and the correction with BareCorrection and SpanFrom, and picks a restart
 * point with Restart and Anchor. It accepts only if NewValue sees a number, day or name changing
 * at matching positions. BacktrackRange turns the same helpers into the half-open range to delete,
 * and every helper reads t by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Core.Text;

internal sealed partial class FlowText
{
    /// <summary>
    /// Returns false at the first guard that fails, so a true result means every lexical, quoting,
    /// restart and value test passed.
    /// </summary>
    private bool BareBacktrack(Command c, int a, int b)
    {
        if (!(c.Words is ["зачеркни"] || c.Words is ["scratch", "that"])) return false;
        if (Prev(a) is not int d || Next(b) is not int e) return false;
        bool before = BarePause(d);
        bool after = BarePause(e);
        bool toIt = t[e].Kind == TokenKind.Word && t[e].Key != "это";
        // Restart mode applies only to the Russian command when ExtraBacktrack is set and the
        // token before it is a period.
        bool restart = ExtraBacktrack && c.Words is ["зачеркни"]
            ? t[d].Key == "."
            : false;
        // If a pause (or restart) precedes the command, the next token must be a word other than
        // "это" or a soft ellipsis. Otherwise the previous token must be content, and a pause or
        // such a word must follow.
        if (!(before || restart ? toIt || SoftEllipsis(e) : IsContent(d) && (after || toIt))) return false;
        if (AfterPolite(a)) return false;
        if (WordBefore(a) is int x && BareBefore.Contains(t[x].Key)) return false;
        if (TakenBack(a) is not Range back
            || BareCorrection(b) is not Span fix
            || SpanFrom(fix.Lo) is not Span more
            || RequestTail.Contains(t[fix.First].Key))
            return false;

        int cut = fix.Hi;
        // cut marks the first pause inside the correction, or fix.Hi when there is none, and
        // splits the new head from any trailing clause.
        for (int i = fix.Lo; i < fix.Hi; i++) if (IsPause(t[i])) { cut = i; break; }
        bool courteous = false;
        if (cut < fix.Hi)
        {
            List<int> tail = Enumerable.Range(cut + 1, fix.Hi - cut - 1).Where(IsContent).ToList();
            // Text after that pause is tolerated only after a comma. It must be either one
            // courtesy word or a clause opened by a TailClauses word with no further pause.
            if (t[cut].Key != "," || tail.Count == 0) return false;
            int lead = tail[0];
            courteous = tail.Count == 1 && TailCourtesy.Contains(t[lead].Key);
            bool clause = TailClauses.Contains(t[lead].Key)
                && !Enumerable.Range(cut + 1, fix.Hi - cut - 1).Any(x => IsPause(t[x]));
            if (!courteous && !clause) return false;
        }
        int end = more.Hi;
        // A question mark right after the correction's sentence rejects it, unless the tail was a
        // single courtesy word.
        if (end < t.Count && t[end].Kind == TokenKind.Mark && t[end].Key.Contains('?') && !courteous) return false;

        var back_words = Enumerable.Range(back.Lo, back.Hi - back.Lo).Where(x => t[x].Kind == TokenKind.Word).ToList();
        for (int i = 0; i < back_words.Count; i++)
        {
            int k = back_words[i];
            string w = t[k].Key;
            // A word counts as a restart when it opens the taken-back range or when the token Prev
            // reports before it is a pause.
            bool atRestart = k == back.Lo
                || (Prev(k) is int ln && IsPause(t[ln]));
            // Stop words reject when they open a restart or are lowercase, except "circle"
            // followed by "back". Any word beginning with the listed prefixes always rejects.
            if (BareStops.Contains(w)
                    && (atRestart || !t[k].StartsUpper)
                    && !(w == "circle" && i + 1 < back_words.Count && t[back_words[i + 1]].Key == "back")
                || new[] { "scratch", "зачерк", "ошибк", "опечатк" }.Any(p => w.StartsWith(p, StringComparison.Ordinal)))
                return false;
            if (atRestart && k != back.Lo && Relatives.Contains(w)) return false;
            if (atRestart && BareStopsFirst.Contains(w)) return false;
            if (atRestart && !t[k].Cyrillic && EnQuestionStarts.Contains(w)) return false;
            if (w == "как" && i > 0 && (t[back_words[i - 1]].Key is "того" or "тем" or "так" or "только"))
                return false;
            if (w == "как" && i + 1 < back_words.Count && t[back_words[i + 1]].Key == "только")
                return false;
        }

        for (int i = back.Lo; i < back.Hi; i++)
            if (t[i].Kind == TokenKind.Mark && QuoteMarks.Contains(t[i].Key)) return false;
        for (int i = more.Lo; i < more.Hi; i++)
            if (t[i].Kind == TokenKind.Mark && QuoteMarks.Contains(t[i].Key)) return false;
        // lo is where the replaced topic begins inside the taken-back range; the topic runs from
        // lo to back.Hi, and head is the correction's content before cut.
        if (Restart(back, fix, true) is not int lo) return false;
        int hi = back.Hi;
        var topic = Enumerable.Range(lo, hi - lo).Where(IsContent).ToList();
        var head = Enumerable.Range(fix.Lo, Math.Max(0, cut - fix.Lo)).Where(IsContent).ToList();
        // The topic must be pause-free and hold at most one preposition; a DocNoun in topic or
        // head rejects.
        for (int i = lo; i < hi; i++) if (IsPause(t[i])) return false;
        if (topic.Count(x => t[x].Kind == TokenKind.Word && IsPreposition(t[x].Key)) > 1) return false;
        if (topic.Concat(head).Any(DocNoun)) return false;
        // Pauses before lo are allowed only as a single comma with at most two content tokens
        // ahead of it.
        var commas = Enumerable.Range(back.Lo, Math.Max(0, lo - back.Lo)).Where(x => IsPause(t[x])).ToList();
        if (commas.Count > 0)
            {
                int comma = commas[0];
                if (commas.Count != 1 || t[comma].Key != ","
                    || Enumerable.Range(back.Lo, comma - back.Lo).Count(IsContent) > 2) return false;
            }
        if (WordBefore(lo) is int first)
        {
            if (BareBefore.Contains(t[first].Key) && t[first].Key is not ("давай" or "лучше" or "let's")) return false;
            if (Value(first) is ValueKind fo && fo != ValueKind.Name
                && WordBefore(first) is int w && RangeOpeners.Contains(t[w].Key))
                return false;
        }
        if (!t[lo].Cyrillic && WordBefore(lo) is int en)
        {
            string w = t[en].Key;
            // Plural heuristic: a listed plural, or a word longer than three characters ending in
            // s with no apostrophe and not ending in ss, us or is. For example "files" passes and
            // "status" does not.
            bool plural = EnPlurals.Contains(w)
                || (Chars.Count(w) > 3 && w.EndsWith('s') && !w.Contains('\'') && !Ends(w, "ss", "us", "is"));
            int from = ClauseStart(back);
            bool determined = Enumerable.Range(from, Math.Max(0, en - from))
                .Where(x => t[x].Kind == TokenKind.Word)
                .All(x => Determiners.Contains(t[x].Key) || EnQuestionStarts.Contains(t[x].Key));
            // Rejects when that plural follows only determiners or question starters since the
            // clause start.
            if (plural && determined) return false;
        }
        string first_word = t[fix.First].Key;
        bool same_place = false;
        if (WordAfter(fix.First) is int w_after)
        {
            if (WordAfter(lo) is int at && at >= lo && at < hi)
                same_place = Base(t[at].Key) == Base(t[w_after].Key);
        }
        // The correction must open with a preposition, or the words after lo and after its first
        // token must share a Base.
        if (!IsPreposition(first_word) && !same_place) return false;

        bool notes = before || restart;
        // Names may count as a changed value unless a pause or restart preceded the command and no
        // pause followed it.
        var horizon = !notes || after
            ? new HashSet<ValueKind> { ValueKind.Number, ValueKind.Day, ValueKind.Name }
            : new HashSet<ValueKind> { ValueKind.Number, ValueKind.Day };
        return NewValue(lo, hi, fix, horizon);
    }

    /// <summary>
    /// Lazily caches the first characters of all ordinal stems, so IsOrdinal can reject most words
    /// with one set lookup.
    /// </summary>
    private static HashSet<char> OrdinalInitials =>
        ordinalInitials ??= new HashSet<char>(OrdinalStems.Select(s => s[0]));

    internal static bool IsOrdinal(string w)
    {
        // A word is ordinal when it starts with a stem and the rest is exactly one of
        // OrdinalEndings; the empty word is rejected first.
        if (w.Length == 0 || !OrdinalInitials.Contains(w[0])) return false;
        return OrdinalStems.Any(s => w.StartsWith(s, StringComparison.Ordinal)
            && OrdinalEndings.Contains(w[s.Length..]));
    }

    private ValueKind? Value(int k)
    {
        var tk = t[k];
        if (Chars.Of(tk.Key).Any(Chars.IsNumber)) return ValueKind.Number;
        if (tk.Kind != TokenKind.Word) return null;
        string w = tk.Key;
        // The prefix "пол" followed by an ordinal or "третьего" also counts as a number.
        bool pol = w.StartsWith("пол", StringComparison.Ordinal)
            && (IsOrdinal(w[3..]) || w[3..] == "третьего");
        if (NumberWords.Contains(w) || TimeWords.Contains(w) || IsOrdinal(w) || pol)
            return ValueKind.Number;
        if (DayWords.Contains(w)) return ValueKind.Day;
        // Any other capitalised word is a Name, except English "i" and its contractions such as
        // "i'm".
        if (tk.StartsUpper && w != "i" && !w.StartsWith("i'", StringComparison.Ordinal))
            return ValueKind.Name;
        return null;
    }

    /// <summary>
    /// Pairs the replaced range's content tokens with the correction's content before its first
    /// pause, and needs at least one differing pair of the same allowed kind. E.g. "at 5" against
    /// "at 6": at matches, then 5 and 6 are both Number, so the result is true.
    /// </summary>
    private bool NewValue(int replacedLo, int replacedHi, Span tail, HashSet<ValueKind> kinds)
    {
        var back = Enumerable.Range(replacedLo, replacedHi - replacedLo).Where(IsContent).ToList();
        int cut = tail.Hi;
        for (int i = tail.Lo; i < tail.Hi; i++) if (IsPause(t[i])) { cut = i; break; }
        var fresh = Enumerable.Range(tail.Lo, Math.Max(0, cut - tail.Lo)).Where(IsContent).ToList();
        int n = fresh.Count;
        if (n < 1 || back.Count == 0) return false;
        int shift = n - back.Count;
        // One token fewer is allowed only if the last two replaced tokens share a kind. E.g. "at 5
        // 30" against "at 6": back[2] and back[1] are both Number.
        if (shift == -1)
        {
            if (!(Value(back[n]) is ValueKind a && Value(back[n - 1]) == a)) return false;
        }
        else if (shift == 1)
        {
            // One extra token is allowed only when the correction's last content token is a time
            // qualifier.
            if (!TimeQualifiers.Contains(t[fresh[n - 1]].Key)) return false;
        }
        else if (shift != 0) return false;
        bool anyDiffers = false;
        // Position 0 is skipped and only positions present in both lists are compared, so a token
        // added or dropped at the end is never examined here.
        for (int i = 1, steps = Math.Min(back.Count, fresh.Count); i < steps; i++)
        {
            int b = back[i], f = fresh[i];
            if (Base(t[b].Key) == Base(t[f].Key)) continue;
            if (Value(b) is ValueKind vk && Value(f) is ValueKind vk2 && vk == vk2 && kinds.Contains(vk))
            {
                // A changed Name must follow a preposition in the replaced text.
                if (vk == ValueKind.Name && !IsPreposition(t[back[i - 1]].Key)) return false;
                anyDiffers = true;
            }
            else return false;
        }
        return anyDiffers;
    }

    /// <summary>
    /// Skips opening marks and returns null if nothing follows or the first real token isn't
    /// content. The span then runs to the next newline or terminal mark, and m is its first content
    /// token.
    /// </summary>
    private Span? SpanFrom(int k)
    {
        int m = k;
        while (m < t.Count && t[m].IsOpening) m++;
        if (m >= t.Count || !IsContent(m)) return null;
        int e = m;
        while (e < t.Count && t[e].Kind != TokenKind.Newline && !t[e].IsTerminal) e++;
        return new Span(k, e, m);
    }

    private Span? Correction(int b)
    {
        // A correction must come after a non-terminal pause right after the command; spaces and
        // further non-terminal pauses are skipped.
        if (Next(b) is not int k || !IsPause(t[k]) || t[k].IsTerminal) return null;
        int j = k;
        while (j < t.Count && (t[j].Kind == TokenKind.Space || (IsPause(t[j]) && !t[j].IsTerminal))) j++;
        return SpanFrom(j);
    }

    private Span? NextSentence(int b)
    {
        // Skips spaces, newlines and every non-opening mark after b, then reads the next span.
        int p = b + 1;
        while (p < t.Count && (t[p].Kind is TokenKind.Space or TokenKind.Newline
            || t[p].Kind == TokenKind.Mark && !t[p].IsOpening)) p++;
        return SpanFrom(p);
    }

    private Range? TakenBack(int a)
    {
        // Steps back over marks and spaces before the command, extends to the sentence start and
        // trims leading spaces; an empty result gives null.
        int t1 = a;
        while (t1 > 0 && t[t1 - 1].Kind is TokenKind.Mark or TokenKind.Space) t1--;
        int lo = t1;
        while (lo > 0 && t[lo - 1].Kind != TokenKind.Newline && !t[lo - 1].IsTerminal) lo--;
        while (lo < t1 && t[lo].Kind == TokenKind.Space) lo++;
        return lo < t1 ? new Range(lo, t1) : null;
    }

    private int? Anchor(Range back, Span more)
    {
        if (t[more.First].Kind != TokenKind.Word) return null;
        // With n occurrences of the correction's first word in the correction, returns the n-th
        // from last occurrence in back. E.g. occurrences at 3 and 8 with n = 1 give 8, and an n
        // larger than the count gives the first occurrence.
        string w = Base(t[more.First].Key);
        int n = 0;
        for (int i = more.Lo; i < more.Hi; i++) if (t[i].Kind == TokenKind.Word && Base(t[i].Key) == w) n++;
        var at = new List<int>();
        for (int i = back.Lo; i < back.Hi; i++) if (t[i].Kind == TokenKind.Word && Base(t[i].Key) == w) at.Add(i);
        return at.Count == 0 ? null : at[Math.Max(0, at.Count - n)];
    }

    /// <summary>
    /// Folds the Russian preposition variants onto one form so they compare equal.
    /// </summary>
    internal static string Base(string w) => w switch
    {
        "во" => "в", "ко" => "к", "со" => "с", "об" or "обо" => "о", _ => w
    };

    private bool Predicate(int k, bool last, bool afterNoun)
    {
        string w = t[k].Key;
        // English predicates are a fixed set of auxiliaries or any word ending in "'s".
        if (!t[k].Cyrillic)
            return w is "is" or "are" or "was" or "has" or "had" or "did" or "were"
                or "have" or "does" or "will" || w.EndsWith("'s", StringComparison.Ordinal);
        int n = Chars.Count(w);
        // Russian words are judged by ending and length; participle-like endings and the listed
        // short adjectives count only after a noun.
        if (n >= 4 && Ends(w, "л", "ла", "ли") && !NotPast.Contains(w)) return true;
        if (n >= 5 && Ends(w, "ет", "ит", "ют", "ят")) return true;
        if (!afterNoun) return false;
        if (n >= 5 && Ends(w, "ан", "ян", "ен", "ыт", "ана", "ена", "ято", "ано", "ено", "ыто"))
            return true;
        if (w is "готов" or "пуста" or "полна" or "пусто" or "полон" or "готова" or "готово"
            or "готовы" or "пуст") return true;                       // будет готово
        return last && IsAdjective(w) && !RuDeterminers.Contains(w);  // короче
    }

    /// <summary>
    /// Finds where the restarted phrase begins in back; null means no restart point was found.
    /// </summary>
    private int? Restart(Range back, Span more, bool inside)
    {
        var fresh = Enumerable.Range(more.Lo, more.Hi - more.Lo).Where(IsContent).ToList();
        if (t[more.First].Kind != TokenKind.Word) return null;
        int? first = null;
        for (int i = back.Lo; i < back.Hi; i++) if (IsContent(i)) { first = i; break; }
        if (first == null) return null;
        int firstWord = first.Value;
        // A correction containing "сколько" or "какой" never restarts.
        if (fresh.Any(x => t[x].Kind == TokenKind.Word && t[x].Key is "сколько" or "какой"))
            return null;
        int? second = fresh.Count > 1 && t[fresh[1]].Kind == TokenKind.Word
            && WordAfter(more.First) == fresh[1]
            ? fresh[1] : null;
        // Outside a clause, only an ordinal repeated at the start of back with content counts
        // within two of each other restarts, at back.Lo.
        if (!inside)
        {
            int backWords = 0;
            for (int i = back.Lo; i < back.Hi; i++) if (IsContent(i)) backWords++;
            if (t[firstWord].Kind == TokenKind.Word && Base(t[firstWord].Key) == Base(t[more.First].Key)
                && IsOrdinal(t[firstWord].Key)
                && Math.Abs(fresh.Count - backWords) <= 2)
                return back.Lo;
            return null;
        }
        if (Anchor(back, more) is not int lo) return null;
        int topicSize = 0;
        for (int i = lo; i < back.Hi; i++) if (IsContent(i)) topicSize++;

        // The pause closes the head: words after it belong to the rest of
        // the utterance, not to a short restart («уже, и вообще приходит»).
        int headEnd = more.Hi;
        for (int i = more.Lo; i < more.Hi; i++) if (IsPause(t[i])) { headEnd = i; break; }
        int headSize = 0;
        for (int i = more.Lo; i < headEnd; i++) if (IsContent(i)) headSize++;
        // For an ordinal topic the head may be two shorter to one longer, so a topic of 3 accepts
        // heads of 1 to 4 tokens.
        if (IsOrdinal(t[lo].Key))
        {
            if (headSize < topicSize - 2 || headSize > topicSize + 1) return null;
            return lo;
        }
        int? lastOfHead = null;
        for (int i = fresh.Count - 1; i >= 0; i--) if (fresh[i] < headEnd) { lastOfHead = fresh[i]; break; }
        bool afterNoun = !Prepositions.Contains(t[more.First].Key) && t[more.First].Cyrillic;
        // A head one longer than the topic is still allowed when it ends in a time qualifier.
        bool predicate = headSize == topicSize + 1 && lastOfHead is int hl0
            && TimeQualifiers.Contains(t[hl0].Key);
        // Rejects an anchor on the first content token or a RestartStop word, a head over four
        // tokens, and a head longer than the topic unless the time-qualifier case applies.
        if (lo == firstWord || RestartStop.Contains(t[lo].Key) || headSize > 4 || !(headSize <= topicSize || predicate)) return null;
        if (fresh.Skip(1).Any(x => t[x].Kind == TokenKind.Word && IsOrdinal(t[x].Key))) return null;
        return lo;
    }

    private int ClauseStart(Range back)
    {
        // Walks back from back.Hi to just after the last pause and skips spaces; with no pause it
        // reaches back.Lo.
        int k = back.Hi;
        while (k > back.Lo && !IsPause(t[k - 1])) k--;
        while (k < back.Hi && t[k].Kind == TokenKind.Space) k++;
        return k;
    }

    private Range BacktrackRange(int a, int b, Range back, bool request)
    {
        bool bare = IsBare(a, b);
        // after holds for bare commands or when the token before a is not terminal, meaning the
        // command sits inside a sentence.
        bool after = bare || (Prev(a) is int k && !t[k].IsTerminal);
        Span? fix = bare ? BareCorrection(b) : Correction(b);
        if (fix is Span more)
        {
            int? begin = request ? Restart(back, more, after) : Anchor(back, more);
            // With a correction the removal ends where it starts, beginning at the restart or
            // anchor point, else the clause start or the whole taken-back text.
            return new(begin ?? (after ? ClauseStart(back) : back.Lo), more.Lo);
        }
        int j = b + 1;
        // Without a correction the end extends over spaces and marks that are neither closing nor
        // "?".
        while (j < t.Count && (t[j].Kind == TokenKind.Space
            || t[j].Kind == TokenKind.Mark && (!t[j].IsClosing && t[j].Key != "?"))) j++;
        if (!after) return new(back.Lo, j);
        int pref = ClauseStart(back);
        if (pref <= back.Lo) return new(back.Lo, j);
        // Moves left over spaces and pauses so the comma before the removed clause goes too; the
        // end is the token after the command or t.Count.
        int lo = pref;
        while (lo > back.Lo && (t[lo - 1].Kind == TokenKind.Space || IsPause(t[lo - 1]))) lo--;
        return new(lo, Next(b) is int l2 ? l2 : t.Count);
    }
}
