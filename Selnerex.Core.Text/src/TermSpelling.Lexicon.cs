namespace Selnerex.Core.Text;

public static partial class TermSpelling
{
    private sealed partial class Lexicon
    {
        /// <summary>
        /// The term the keys read as most closely, or null. Each key is looked up among the
        /// readings that can start with its first sound; a reading counts when it spells the key
        /// exactly or, unless the words are common Russian, within the key's allowance. The
        /// cheapest reading wins, then the earlier key (the whole word before its stems), then the
        /// earlier term.
        /// </summary>
        /// <param name="named">The word is a name inside a sentence, which never reads as an
        /// all-caps term: "Джейсон" stays a person and does not become "JSON".</param>
        /// <param name="held">Lowercased spellings that are not matched.</param>
        /// <param name="common">The words are ordinary Russian, so only an exact reading counts.</param>
        /// <param name="n">The fewest sounds a key needs to be looked up.</param>
        public string? Best(List<Key> keys, bool named, HashSet<string> held, bool common, int n)
        {
            string? best = null;
            int bestCost = int.MaxValue;
            foreach (var key in keys)
            {
                var text = key.Text;
                if (text.Length < Math.Max(n, 1) || !byFirst.TryGetValue(text[0], out var indices)) continue;
                int allowance = common ? 0 : Allowance(text.Length);
                // A key longer than any reading from its first sound, beyond what the allowance
                // can insert, reads as none of them.
                if (text.Length > longest[text[0]] + allowance) continue;
                foreach (var index in indices)
                {
                    var (termIndex, r) = readings[index];
                    var term = terms[termIndex];
                    if (named && term.Caps || held.Contains(Chars.Lower(term.Canonical))) continue;
                    int? cost = Exact(text, r, key.Stem) ? 0 : allowance == 0 ? null : Cost(text, r, allowance, key.Stem);
                    if (cost is not { } c || c >= bestCost) continue;
                    bestCost = c;
                    best = term.Canonical;
                }
                if (bestCost == 0) break;
            }
            return best;
        }
    }
}
