/*
 * Tracks, across calls to Update, one alias that this instance installs on behalf of a saved
 * correction. Each call maps the correction to a word and its recognized form. When that differs
 * from what is installed, the call removes the old form from a cleaned copy of the aliases and
 * adds the new one through WordAliases.Adding. It returns the edit only if it differs from the
 * cleaned input. If the installed form has vanished, manuallyChanged latches and every later call
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Core.Text;

/// Keeps the recognized spelling of a saved correction as an alias of the
/// listed word it names. Removing the correction takes the alias back, and
/// once that alias was changed by hand it is no longer tracked.
public sealed class AutomaticWordAlias
{
    /// <summary>
    /// Word and recognized form last added by this instance; null when none is held.
    /// </summary>
    private (string Word, string Form)? installed;
    private bool manuallyChanged;

    /// The aliases to save, or `null` when nothing needs writing.
    public Dictionary<string, List<string>>? Update(
        Replacement? pair,
        IReadOnlyList<string> words,
        IReadOnlyDictionary<string, IReadOnlyList<string>> aliases
    )
    {
        if (manuallyChanged)
        {
            return null;
        }

        string? word = pair is null ? null : WordAliases.WordFor(pair, words);
        (string Word, string Form)? requested
            = word is null ? null : (word, WordAliases.Form(pair!.From));
        if (installed is { } old && requested is { } asked
            && old.Word == asked.Word && old.Form == asked.Form)
        {
            return null;
        }

        if (installed is null && requested is null)
        {
            return null;
        }

        Dictionary<string, List<string>> clean = TextSettings.CleanAliases(aliases, words);
        Dictionary<string, List<string>> edited = clean.ToDictionary(
            kv => kv.Key, kv => kv.Value.ToList()
        );
        if (installed is { } remove)
        {
            int at = -1;
            if (!edited.TryGetValue(remove.Word, out List<string>? held)
                || (at = held.IndexOf(remove.Form)) < 0)
            {
                manuallyChanged = true;
                return null;
            }

            held.RemoveAt(at);
            // An entry left empty is dropped, not saved as an empty list.
            if (held.Count == 0)
            {
                edited.Remove(remove.Word);
            }

            installed = null;
        }

        if (requested is { } add)
        {
            Dictionary<string, List<string>>? combined
                = WordAliases.Adding(
                    add.Form,
                    add.Word,
                    Readonly(edited),
                    words
                );
            // On null, installed stays null, so a later call with the same correction tries the
            // addition again.
            if (combined is not null)
            {
                edited = combined;
                installed = add;
            }
        }

        // Comparing with the cleaned input means cleaning alone never causes a write.
        return TextSettings.SameAliases(edited, clean) ? null : edited;
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> Readonly(
        Dictionary<string, List<string>> d
    )
    {
        return d.ToDictionary(
            kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value
        );
    }
}
