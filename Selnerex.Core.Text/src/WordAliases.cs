using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Core.Text;

/// Spelling alternatives for a word that recognition gets wrong.
public static class WordAliases
{
    /// The listed word the replacement's target names, typed in any case.
    /// Null when the target or the trigger is empty, when the trigger is too
    /// long or has no letter, or when both are the same word apart from
    /// case and "ё".
    public static string? WordFor(
        Replacement pair, IReadOnlyList<string> words
    )
    {
        string to = Collapsed(pair.To);
        string form = Form(pair.From);
        if (
            to.Length == 0
            || form.Length == 0
            || Chars.Count(form) > TextSettings.MaxWordLength
            || !Chars.Of(form).Any(Chars.IsLetter)
            || Folded(form) == Folded(to)
        )
        {
            return null;
        }

        // Case is ignored, but "ё" and "е" are not folded here, so the target must match a listed
        // word letter for letter. The first match is returned as listed.
        return words.FirstOrDefault(w => Chars.Lower(Collapsed(w)) == Chars.Lower(to));
    }

    /// Runs of whitespace, line breaks included, become one space. A hyphen
    /// is not whitespace and stays.
    internal static string Collapsed(string s)
    {
        return string.Join(" ", Chars.SplitWhitespace(s));
    }

    /// Lowercased with "ё" read as "е", so one spelling of a name does not
    /// count as two different words.
    internal static string Folded(string s)
    {
        return Chars.Lower(s).Replace("ё", "е");
    }

    /// The spelling as it was actually recognized, which is what the alias
    /// is about.
    public static string Form(string original)
    {
        return Chars.Lower(Collapsed(original));
    }

    /// Adds the recognized form of one word to its entry and cleans the
    /// result the same way the saved aliases are cleaned. Null when nothing
    /// changes after cleaning.
    public static Dictionary<string, List<string>>? Adding(
        string form,
        string word,
        IReadOnlyDictionary<string, IReadOnlyList<string>> aliases,
        IReadOnlyList<string> words
    )
    {
        // Each list is copied so that the append below never touches the caller's lists.
        Dictionary<string, IReadOnlyList<string>> combined = aliases.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<string>)kv.Value.ToList()
        );
        // The form may already be present. CleanAliases is left to settle duplicates, and the
        // comparison below then finds no change.
        combined[word] = (aliases.TryGetValue(word, out IReadOnlyList<string>? old)
            ? old
            : Array.Empty<string>()).Append(form).ToList();
        Dictionary<string, List<string>> merged = TextSettings.CleanAliases(combined, words);
        // The comparison is with the cleaned input, not the raw one, so input that only needed
        // cleaning does not count as a change.
        if (TextSettings.SameAliases(merged, TextSettings.CleanAliases(aliases, words)))
        {
            return null;
        }

        return merged;
    }
}
