using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Core.Text;

/// Keeps one installed replacement in the ordinary user replacement list.
/// A changed or withdrawn correction takes the installed rule back, and
/// once that rule was changed by hand it is no longer tracked.
public sealed class AutomaticWordCorrection
{
    private Replacement? installed;
    private bool manuallyChanged;

    /// The rules to save, or `null` when nothing needs writing.
    public List<Replacement>? Update(
        Replacement? pair, IReadOnlyList<Replacement> rules
    )
    {
        // A pair equal to the installed one, or null when nothing is installed, writes nothing.
        if (manuallyChanged || installed == pair)
        {
            return null;
        }

        List<Replacement> edited = rules.ToList();
        if (installed is not null)
        {
            // A missing installed rule means it was edited by hand. Tracking stops for good, and
            // no new pair is added.
            int index = edited.IndexOf(installed);
            if (index < 0)
            {
                manuallyChanged = true;
                return null;
            }

            edited.RemoveAt(index);
            installed = null;
        }

        // At most 200 rules, and none whose trigger is already taken.
        if (
            pair is not null
            && edited.Count < TextSettings.MaxReplacements
            && !edited.Any(
                r => SameTrigger(r.From, pair.From)
            )
        )
        {
            edited.Add(pair);
            installed = pair;
        }

        return edited.SequenceEqual(rules) ? null : edited;
    }

    private static bool SameTrigger(string lhs, string rhs)
    {
        return string.Equals(
            string.Join(" ", Chars.SplitWhitespace(lhs)),
            string.Join(" ", Chars.SplitWhitespace(rhs)),
            StringComparison.OrdinalIgnoreCase
        );
    }
}
