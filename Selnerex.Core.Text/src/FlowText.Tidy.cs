namespace Selnerex.Core.Text;

/// <summary>
/// The steps that judge filler phrases in place, find abandoned phrases and links, and tidy the
/// text once the edits are done.
/// </summary>
internal sealed partial class FlowText
{
    /// <summary>
    /// The kind of the listed filler phrase from a to b when it stands set off as a filler there:
    /// opening the sentence, or with a pause or the sentence end beside it as its kind allows.
    /// Null when the phrase is not a listed filler or runs on inside its clause, as "вот" does in
    /// "вот здесь".
    /// </summary>
    private FillerKind? ClassifyFiller(string joined, int a, int b)
    {
        var filler = ExtraRuFillers.Concat(ExtraEnFillers).Concat(RuFillers).Concat(EnFillers)
            .FirstOrDefault(f => f.Joined == joined);
        if (filler is null) return null;
        bool start = SentenceStart(a);
        bool softBefore = Prev(a) is int p && t[p].IsSoft;
        bool softAfter = Next(b) is int n && t[n].IsSoft;
        bool end = Next(b) is not int e || t[e].Kind == TokenKind.Newline || t[e].IsTerminal || t[e].IsClosing;
        bool fits = filler.Kind switch
        {
            FillerKind.StartOnly => start || softBefore,
            FillerKind.BetweenOnly => softBefore && softAfter,
            FillerKind.StartOrEnd => start || softBefore && (softAfter || end),
            FillerKind.StartOrBetween => start || softBefore && softAfter,
            _ => start || softBefore || softAfter || end,
        };
        return fits ? filler.Kind : null;
    }

    /// <summary>
    /// Where the phrase given up at the dash or soft ellipsis at k begins, or null. The words
    /// before the break must stop on a word no phrase ends with (a preposition, conjunction or
    /// article; before a dash also a verb still waiting for its object), and the speaker must
    /// start again after it. A restart that repeats a word of the given-up phrase takes back only
    /// the words from that one on: "I went to the — to the store" keeps "I went". Any other
    /// restart takes back the whole short clause, and needs two words of its own that neither
    /// continue the phrase nor only reply, as "тоже" does.
    /// </summary>
    private int? FalseStart(int k)
    {
        bool dash = IsDash(k);
        if (WordBefore(k) is not int last || WordAfter(k) is not int next || !AppliesAt(last) || !AppliesAt(next)
            || IsBareToken(last) || IsBareToken(next) || RepliesOnly(k)) return null;
        var key = t[last].Key;
        if (!(dash ? DanglingWords.Contains(key) || DanglingVerbs.Contains(key) : UnfinishedWords.Contains(key))) return null;
        // The given-up phrase runs back over words and spaces only, at most six words; a longer
        // clause is never taken back whole, only from a word the restart repeats.
        int lo = last, words = 0;
        bool whole = true;
        for (int j = last; j >= 0 && t[j].Kind is TokenKind.Word or TokenKind.Space or TokenKind.Literal; j--)
        {
            if (t[j].Kind == TokenKind.Space) continue;
            if (++words > 6) { whole = false; break; }
            lo = j;
        }
        for (int j = last; j >= lo; j--)
            if (t[j].Kind == TokenKind.Word && t[j].Key == t[next].Key) return j;
        if (!whole || DanglingWords.Contains(t[next].Key) || WordsToSentenceEnd(next, 2) < 2) return null;
        return lo;
    }

    /// <summary>
    /// Whether another correction signal opens at the word w, so a correction that ends before
    /// it ends cleanly: "в пятницу, нет, в субботу, точнее, в воскресенье".
    /// </summary>
    private bool StartsLink(int w) => SignalAt(w) is not null;

    /// <summary>
    /// The last pass, once some step has edited the text: marks stacked by the edits become the
    /// stronger one, a comma or colon left opening a line (or the text, when it starts one) goes,
    /// spaces are single and stand neither at the edges, around a line break, after an opening
    /// mark nor before a closing or punctuation mark, a mark is followed by a space before a word,
    /// and a word after a full stop, question or exclamation mark is capitalised.
    /// </summary>
    public void Tidy()
    {
        // An untouched text comes back exactly as it was given.
        if (!Edited) return;
        for (int k = 0; k < t.Count; k++)
        {
            if (!t[k].IsReplaceable) continue;
            int j = k + 1;
            while (j < t.Count && t[j].Kind == TokenKind.Space) j++;
            if (j >= t.Count || !t[j].IsReplaceable) continue;
            t.Replace(k, j + 1, [Stronger(t[k], t[j])]);
            k--;
        }
        for (int k = 0; k < t.Count; k++)
        {
            if (t[k].Kind != TokenKind.Mark || t[k].Key is not ("," or ";" or ":")) continue;
            if (Prev(k) is int p ? t[p].Kind != TokenKind.Newline : !StartsText) continue;
            t.RemoveRange(k, k + 1);
            k--;
        }
        for (int k = 0; k < t.Count; k++)
        {
            if (t[k].Kind != TokenKind.Space)
            {
                if (t[k].IsReplaceable && k > 0 && k + 1 < t.Count && t[k + 1].Kind is TokenKind.Word or TokenKind.Literal)
                    t.Insert(k + 1, Token.Space);
                continue;
            }
            if (k == 0 || k + 1 == t.Count || t[k + 1].Kind is TokenKind.Space or TokenKind.Newline
                || t[k - 1].Kind == TokenKind.Newline || t[k - 1].IsOpening
                || t[k + 1].IsReplaceable || t[k + 1].IsClosing)
            {
                t.RemoveRange(k, k + 1);
                k = Math.Max(k - 2, -1);
            }
        }
        for (int k = 0; k < t.Count; k++)
            if (t[k].Kind == TokenKind.Word && t[k].AllLower && Applies(in t[k])
                && Prev(k) is int p && t[p].IsTerminal && !t[p].IsEllipsis
                && Prev(p) is int w && t[w].Kind == TokenKind.Word)
                Capitalize(k);
    }
}
