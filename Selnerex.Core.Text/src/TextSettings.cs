namespace Selnerex.Core.Text;

/// Everything the text stage needs: custom words, replacements and snippets
/// the user defined, plus the switches for the extra passes.
public sealed record TextSettings
{
    public const int MaxLanguages = 5;
    /// Words the user knows that the model writes wrong.
    public const int MaxWords = 500;
    public const int MaxWordLength = 64;
    /// What a word was heard as.
    public const int MaxAliasesPerWord = 8;
    public const int MaxReplacements = 200;
    public const int MaxReplacementLength = 200;
    /// A short trigger that expands into a longer text.
    public const int MaxSnippets = 200;
    public const int MaxSnippetTriggerLength = 60;
    public const int MaxSnippetTextLength = 4_000;
    /// What the user says about the dictation, filed under a name: "casual".
    public const int MaxInstructions = 20;
    public const int MaxInstructionLength = 500;
    public const int MaxInstructionNameLength = 60;

    public IReadOnlyList<string> Languages { get; init; } = new ValueList<string>("ru", "en");
    public TextMode TextMode { get; init; }
    /// Kept as typed and kept as cased.
    public IReadOnlyList<string> Words { get; init; } = Array.Empty<string>();
    /// What each word was heard as, keyed by the saved word.
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Aliases { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    public IReadOnlyList<Replacement> Replacements { get; init; } = Array.Empty<Replacement>();
    public IReadOnlyList<Snippet> Snippets { get; init; } = Array.Empty<Snippet>();
    public IReadOnlyList<SavedInstruction> Instructions { get; init; } = Array.Empty<SavedInstruction>();
    /// Whether the model is told about the app the text lands in.
    public bool SendContext { get; init; } = true;
    public bool StyleChat { get; init; } = true;
    public bool StyleCode { get; init; } = true;
    /// IDE chat, off by default.
    public bool IdeMode { get; init; }
    public bool LearnCorrections { get; init; } = true;
    public FormatSwitches Format { get; init; } = FormatSwitches.Defaults;
    public TermSwitches Terms { get; init; } = TermSwitches.Defaults;

    /// Whether a context's style rules apply to an app of this category.
    public bool Styles(AppCategory category) => category switch
    {
        AppCategory.Chat => StyleChat,
        AppCategory.Code => StyleCode,
        _ => false
    };

    /// Two or three lowercase ASCII letters.
    public static bool IsLanguageTag(string s) => s.Length is >= 2 and <= 3 && s.All(c => c >= 'a' && c <= 'z');

    /// Drops aliases whose key is not one of the saved words and drops invalid
    /// or duplicate alias values under them. Keys are matched without case or
    /// surrounding whitespace; duplicates are found without case or a Ё/е
    /// spelling difference; output uses the exactly saved word.
    public static Dictionary<string, List<string>> CleanAliases(IReadOnlyDictionary<string, IReadOnlyList<string>> aliases, IReadOnlyList<string> words)
    {
        string Folded(string p) => Chars.Lower(p).Replace("ё", "е");
        var result = new Dictionary<string, List<string>>();
        // Either list being empty means no alias key can match a saved word.
        if (aliases.Count == 0 || words.Count == 0)
        {
            return result;
        }

        var canonical = new Dictionary<string, string>();
        foreach (var word in words)
        {
            // When two saved words differ only in case, the later one becomes the output key.
            canonical[Chars.Lower(word)] = word;
        }

        var seen = new Dictionary<string, HashSet<string>>();
        // Keys are visited in ordinal order so that, when several keys fold to one word ("Foo" and
        // " foo"), their values merge in the same order on every run.
        foreach (var key in aliases.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!canonical.TryGetValue(Chars.Lower(Chars.Trim(key)), out var word))
            {
                continue;
            }
            var values = aliases[key];
            var clean = result.GetValueOrDefault(word) ?? new List<string>();
            // The word itself is seeded as used, so an alias equal to the word up to case or Ё/е
            // is dropped.
            var used = seen.GetValueOrDefault(word) ?? new HashSet<string> { Folded(word) };
            foreach (var value in values)
            {
                // The cap counts across all keys that fold to the same word; values past the
                // eighth are dropped.
                if (clean.Count >= MaxAliasesPerWord)
                {
                    break;
                }
                // Whitespace runs are rejoined with single spaces, so "  new   york " becomes "new
                // york" and counts as a duplicate of it.
                var normalized = string.Join(" ", Chars.SplitWhitespace(value));
                // Length is measured with Chars.Count, not string.Length, and a value needs at
                // least one letter.
                if (normalized.Length == 0 || Chars.Count(normalized) > MaxWordLength || !Chars.Of(normalized).Any(Chars.IsLetter))
                {
                    continue;
                }
                if (used.Add(Folded(normalized)))
                {
                    clean.Add(normalized);
                }
            }
            seen[word] = used;
            // A word whose values were all dropped gets no entry at all.
            if (clean.Count > 0)
            {
                result[word] = clean;
            }
        }
        return result;
    }

    /// <summary>
    /// Lists must match in the same order, not just hold the same values.
    /// </summary>
    internal static bool SameAliases(
        IReadOnlyDictionary<string, List<string>> a,
        IReadOnlyDictionary<string, List<string>> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var other) && kv.Value.SequenceEqual(other));
}
