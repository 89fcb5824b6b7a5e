
/*
 * Decides whether the words around a correction signal form a self-correction and, if so, returns
 * a Cut from the first replaced word to the first replacement word. CorrectionRange gathers
 * candidate replaced words behind the signal and replacement slots after it, then rejects the case
 * under a chain of grammatical tests. It tries replaced spans of one to six words, asks Replacing
 * to match each against the slots, and settles on one span. EndsCount, StartsListItem and
 * FollowsLink are tests in that chain. Sentence flags are computed once and handed back through
 * the ref argument for reuse.
 */
namespace Selnerex.Core.Text;

internal sealed partial class FlowText
{
    private Cut? CorrectionRange(Signal s, ref SentenceFlags? flags)
    {
        #region Отмена

        // Both neighbours of the signal must exist; a signal at either edge of the text yields no
        // cut.
        if (Prev(s.Lo) is not int a || Next(s.Hi) is not int b) return null;
        bool pauseBefore = BarePause(a), pauseAfter = BarePause(b);
        // A single bare pause on either side is stepped over, so "X, signal, Y" and "X signal Y"
        // both reach the content words X and Y.
        if ((pauseBefore ? Prev(a) : a) is not int pa || (pauseAfter ? Next(b) : b) is not int nb
            || !IsContent(pa) || !IsContent(nb)) return null;
        SentenceFlags f = SentenceFlagsAround(s.Lo, flags);
        // Writing the computed flags back lets the caller pass them into later calls for the same
        // sentence.
        flags = f;
        if (f.Quote || (!s.Strong && f.Question)) return null;
        List<int> sf = [];
        // Walks backward through at most Reach non-space word-like tokens; the list comes out
        // right to left, hence the Reverse below.
        for (int i = pa; i >= 0 && sf.Count < Reach
            && t[i].Kind is TokenKind.Word or TokenKind.Space or TokenKind.Literal; i--)
        {
            if (t[i].Kind != TokenKind.Space) sf.Add(i);
        }

        sf.Reverse();
        List<int> slots = [];
        int j;
        for (j = nb; j < t.Count && t[j].Kind
            is TokenKind.Word or TokenKind.Space or TokenKind.Literal; j++)
        {
            if (t[j].Kind == TokenKind.Space) continue;
            // Unlike the backward scan, too many replacement words rejects the signal instead of
            // truncating the run.
            if (slots.Count >= Reach) return null;
            slots.Add(j);
        }

        int e = j;
        // The replacement run must end the text or sentence, or else be followed by a comma and a
        // word that starts a result, list item, preposition or known continuation.
        bool card = e >= t.Count || SentenceEnd(e), comma = false, result = false, itemAfter = false;
        if (!card)
        {
            if (t[e].Key != "," || WordAfter(e) is not int post) return null;
            string w = t[post].Key;
            comma = w is "то" or "then";
            result = StartsLink(post);
            itemAfter = StartsListItem(post);
            if (!result && !itemAfter && !AfterCorrection.Contains(w) && !IsPreposition(w)
                && CorrectedValueAt(post) == null) return null;
        }

        if (!s.Strong && sf.Any(x =>
                Negations.Contains(t[x].Key) || t[x].Key.EndsWith("n't", StringComparison.Ordinal)
                    || FrameWords.Contains(t[x].Key))) return null;
        if (slots.Any(x => BackReferences.Contains(t[x].Key))) return null;
        if (s.Comparative && !pauseBefore && CorrectedValueAt(pa) == null) return null;
        if (!pauseAfter && t[s.Hi].Key == "no" && t[nb].Key == "one") return null;
        bool both = pauseBefore && pauseAfter;
        (int n, Replaced r)? best = null;
        // Each pass moves the last taken words of sf into gap; with sf = [x1, x2, x3] and taken =
        // 1, before = [x1, x2] and gap = [x3].
        for (int taken = 1; taken <= Math.Min(sf.Count, 6); taken++)
        {
            List<int> before = Slice(sf, 0, sf.Count - taken),
                       gap = Slice(sf, sf.Count - taken, sf.Count);
            if (before.Count > 0
                && CorrectedValueAt(gap[0]) == CorrectedValue.Name && MayBeName(before[^1])) continue;
            if (Replacing(gap, slots, before.Count > 0 ? before[^1] : null, s, both)
                is not Replaced r) continue;
            // A match covering every slot wins at once; otherwise the first, and so shortest,
            // partial match is kept.
            if (r.Count == slots.Count)
            {
                best = (taken, r);
                break;
            }

            best ??= (taken, r);
        }

        if (best is not var (backup, rep)) return null;
        int count = rep.Count;
        List<int> gapText = Slice(sf, sf.Count - backup, sf.Count),
                   before2 = Slice(sf, 0, sf.Count - backup);
        if (before2.Count > 0)
        {
            int lastBefore = before2[^1];
            string last = t[lastBefore].Key;
            if (Coordinators.Contains(last) || TallyWords.Contains(last)) return null;
            // && binds tighter than ||, so report leads always reject a weak signal, while
            // condition leads reject only when the comma is not followed by "то" or "then".
            if (!s.Strong && (ReportLeads.Contains(last) || ConditionLeads.Contains(last) && !comma))
                return null;
            // After a copula, a one-word Cyrillic swap is rejected when the gender class of the
            // old word is unknown or differs from that of the new one.
            if (Copulas.Contains(last) && backup == 1 && count == 1
                 && t[gapText[0]].Cyrillic && t[slots[0]].Cyrillic
                 && (GenderClass(t[gapText[0]].Key) is not char gender
                     || gender != GenderClass(t[slots[0]].Key))){
                return null;
            }
        }

        bool wordyBefore = before2.Count == 0 || !IsPreposition(t[before2[^1]].Key),
              samePreposition = IsPreposition(t[gapText[0]].Key)
                  && Base(t[gapText[0]].Key) == Base(t[slots[0]].Key);
        if (rep.Values && count < slots.Count && !MayFollow(Slice(slots, count, slots.Count),
                slots[count - 1], s, wordyBefore, samePreposition)) return null;
        if (!s.Strong && count < slots.Count)
        {
            // Value kinds present before the gap but not in it; a leftover slot of such a kind
            // points back to earlier text rather than to the gap.
            HashSet<CorrectedValue> had = new(before2.Select(CorrectedValueAt)
                .Where(v => v != null)
                .Select(v => v!.Value));
            had.ExceptWith(gapText.Select(CorrectedValueAt).Where(v => v != null).Select(v => v!.Value));
            if (Slice(slots, count, slots.Count).Any(x => CorrectedValueAt(x) is { } v && had.Contains(v)))
                return null;
        }

        if (!s.Strong && before2.Count == 0
             && (count < slots.Count || !(card || result || itemAfter))) return null;
        if (before2.Count == 0 && FollowsLink(gapText[0])) return null;
        if (!s.Strong && before2.Count == 0 && gapText.Count == 1 && EndsCount(gapText[0])) return null;
        bool pause = Prev(gapText[0]) is not int start || t[start].Key is ":" or "–" or "—" or "-";
        // The cut runs from the gap to the first replacement word, capitalised only when the gap
        // word is uppercase and opens a sentence or follows a colon or dash; Keep adds a range
        // ending after the last matched slot.
        Cut r2 = new(gapText[0], nb, t[gapText[0]].StartsUpper
            && (pause || SentenceStart(gapText[0])), rep.Keep is int k ? (k, slots[count - 1] + 1) : null);

        #endregion
        return r2;
    }

    /// <summary>
    /// True for a number directly after a comma that itself follows a number, as in "3, 4".
    /// </summary>
    private bool EndsCount(int x) =>
        CorrectedValueAt(x) == CorrectedValue.Number && Prev(x) is int a && t[a].Key == ","
        && Prev(a) is int b && IsContent(b) && CorrectedValueAt(b) == CorrectedValue.Number;

    private bool StartsListItem(int w)
    {
        if (!Applies(t[w])) return false;
        string k = t[w].Key;
        // Because && binds tighter, a Russian adverb score suffices alone, while an "ly" word also
        // needs an English ordinal score.
        if (ListRules.RuAdverbs.GetValueOrDefault(k) >= 2
            || k.EndsWith("ly", StringComparison.Ordinal)
            && ListRules.EnOrdinals.GetValueOrDefault(k) >= 2) return true;
        if ((k == "во" || k == "в") && WordAfter(w) is int after
             && ListRules.RuAdverbs.GetValueOrDefault(k + "-" + t[after].Key) >= 2) return true;
        int item = w;
        // "number" followed by a known cardinal makes that cardinal the item to test for trailing
        // punctuation.
        if (k == "number" && WordAfter(w) is int number
             && ListRules.EnCardinals.GetValueOrDefault(t[number].Key) >= 2)
            item = number;
        else if (ListRules.RuNeuters.GetValueOrDefault(k) < 2
            && ListRules.EnOrdinals.GetValueOrDefault(k) < 2) return false;
        return Next(item) is int e && t[e].Key is "," or ":" or "–" or "—" or "-";
    }

    /// <summary>
    /// True when the word before a pause ending at the gap's first word ends an earlier signal
    /// whose own preceding token, past any bare pause, is content.
    /// </summary>
    private bool FollowsLink(int first)
    {
        if (Prev(first) is not int comma || !BarePause(comma) || Prev(comma) is not int before
            || t[before].Kind != TokenKind.Word) return false;
        int at = before;
        // Only words count toward the four-step limit; commas are passed over without counting.
        for (int skipped = 0; skipped < 4;)
        {
            if (t[at].Kind == TokenKind.Word && SignalAt(at) is Signal s && s.Hi == before)
            {
                if (SentenceStart(s.Lo) || Prev(s.Lo) is not int q) return false;
                return (BarePause(q) ? Prev(q) : q) is int r && IsContent(r);
            }

            if (Prev(at) is not int prev || (t[prev].Kind != TokenKind.Word && t[prev].Key != ",")) return false;
            if (t[prev].Kind == TokenKind.Word) skipped += 1;
            at = prev;
        }

        return false;
    }

    /// <summary>
    /// Built once on first use from AnswerWords plus the two extra words, then reused.
    /// </summary>
    private static HashSet<string> TallyWords =>
        tallyWords ??= new HashSet<string>(AnswerWords.Concat(["против", "against"]));
}
