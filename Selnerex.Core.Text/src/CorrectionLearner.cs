namespace Selnerex.Core.Text;

// Turns corrections into learned replacements and word aliases, and says
// which newly learned rule, if any, should be announced.
//
// Nothing is learned while learning corrections is switched off.
public sealed class CorrectionLearner
{
    // One report.
    public sealed record Update(
        List<Replacement> Replacements,
        Dictionary<string, List<string>>? Aliases,
        Replacement? Announce,
        bool GateChanged);

    readonly AutomaticWordCorrection correction = new();
    readonly AutomaticWordAlias heardForm = new();
    readonly Dictionary<Replacement, bool> counted = new();
    readonly HashSet<Replacement> announced = new();

    public Update Report(Replacement? pair, TextSettings current, LearningGate gate)
    {
        // This returns before the gate is asked, so while learning is off no pair is counted
        // toward admission. Replacements is null here.
        if (!current.LearnCorrections)
            return new(null!, null, null, false);

        Replacement? admitted = null;
        var changed = false;
        if (pair is not null)
        {
            // The gate judges each pair again until it admits it.
            if (!counted.TryGetValue(pair, out var was) || !was)
            {
                was = gate.Admit(pair);
                counted[pair] = was;
                // Admit always adds or removes a pending pair, so GateChanged reports that the
                // gate's state moved.
                changed = true;
            }
            admitted = was ? pair : null;
        }

        Dictionary<string, List<string>>? aliases = null;
        Replacement? suggestion = null;

        // A pair that names a known word becomes an alias, not a replacement.
        if (current.Terms.LearnAliases)
        {
            var admittedWord = admitted is null ? null : WordAliases.WordFor(admitted, current.Words);
            // Only an admitted pair that names a known word goes to the alias side; otherwise the
            // alias update gets null.
            var wordPair = admittedWord is null ? null : admitted;
            if (heardForm.Update(wordPair, current.Words, current.Aliases) is { } alias)
            {
                aliases = alias;
                if (wordPair is not null && admittedWord is { } name)
                {
                    var form = WordAliases.Form(wordPair.From);
                    var rule = new Replacement(form, name);

                    // exists: whether this exact line is one the settings file
                    // already holds. A thing already known is not announced.
                    var exists =
                        current.Aliases.TryGetValue(name, out var prior) &&
                        prior.Contains(form);

                    if (alias.TryGetValue(name, out var forms) &&
                        forms.Contains(form) &&
                        !exists &&
                        announced.Add(rule))
                    {
                        suggestion = rule;
                    }
                }
            }
            // A pair taken as an alias never reaches the replacement list.
            if (wordPair is not null)
                admitted = null;
        }

        var before = current.Replacements;
        var grown = correction.Update(admitted, before);
        if (grown is null)
            return new(null!, aliases, suggestion, changed);

        // The same, for the correction list: a rule newly added is announced
        // once.
        var added = LearnedRuleNotice.Added(admitted, before, grown, announced);
        if (added is not null)
        {
            announced.Add(added);
            // This never overwrites an alias suggestion: that path nulls admitted, and Added
            // returns null for a null rule.
            suggestion = added;
        }

        return new(grown, aliases, suggestion, changed);
    }
}
