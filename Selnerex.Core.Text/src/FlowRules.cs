using System.Globalization;
using System.Text;

namespace Selnerex.Core.Text;

/// <summary>
/// Speech-to-text cleanup of transcripts: hesitations, spoken commands, backtracks,
/// parentheticals and stutters.
/// </summary>
public static class FlowRules {
    /// <summary>
    /// Which optional rules <see cref="Apply"/> runs.
    /// </summary>
    public sealed record Options {
        /// <summary>
        /// Drops the extra fillers and false starts.
        /// </summary>
        public bool Fillers { get; init; } = true;

        /// <summary>
        /// Acts on dictated corrections.
        /// </summary>
        public bool Backtrack { get; init; } = true;

        /// <summary>
        /// Whether the transcript is the start of the text.
        /// </summary>
        public bool StartsText { get; init; } = true;
    }

    /// <summary>
    /// The word runs of the spoken commands, Russian and English, that insert a full stop.
    /// </summary>
    public static readonly string[][] PeriodCommands = FlowText.RuCommands
        .Concat(FlowText.EnCommands)
        .Where(c =>
            c.Kind is FlowText.ActionKind.Mark &&
            c.Value == ".")
        .Select(c =>
            c.Words)
        .ToArray();

    /// <summary>
    /// The bare strike commands, one per language.
    /// </summary>
    public static readonly string[][] BareStrikes =
    [
        new[] { "зачеркни" },
        new[] { "scratch", "that" }
    ];

    /// <summary>
    /// The longest filler phrases first, so a longer one can name words a shorter one
    /// contains.
    /// </summary>
    public static readonly string[][] FillerPhrases = BuildFillerPhrases();

    static string[][] BuildFillerPhrases() {
        HashSet<string> seen = [];
        // The extra lists come first, so a phrase repeated in a later list keeps its first
        // entry. The descending sort is stable, so phrases of equal length keep this list order.
        return FlowText.ExtraRuFillers
            .Concat(FlowText.ExtraEnFillers)
            .Concat(FlowText.RuFillers)
            .Concat(FlowText.EnFillers)
            .Select(f => f.Words)
            .Where(w => seen.Add(string.Join(" ", w)))
            .OrderByDescending(w => w.Length)
            .ToArray();
    }

    /// <inheritdoc cref="FlowText.IsHesitation(in Token)"/>
    public static bool IsHesitation(string word) {
        // A word token is built so that the key is derived exactly as it is for transcript words.
        Token token = new(TokenKind.Word, word);
        return FlowText.IsHesitation(in token);
    }

    /// <summary>Applies the rules, but only to Russian and English.</summary>
    /// <param name="languages">
    /// The languages held.
    /// </param>
    public static string Apply(string text, IReadOnlyList<string> languages, Options? options = null) {
        options ??= new Options();
        // This is a lower-cased prefix match, so "ru-RU", "RU" and "en_US" all count.
        bool ru = languages.Any(l => Chars.Lower(l).StartsWith("ru", StringComparison.Ordinal));
        bool en = languages.Any(l => Chars.Lower(l).StartsWith("en", StringComparison.Ordinal));
        // With neither language, or with empty text, the input is returned unchanged.
        if ((!ru && !en) || text.Length == 0) {
            return text;
        }

        string current = text;
        // At most four passes; stop once a pass changes nothing.
        for (int i = 0; i < 4; i++) {
            // Each pass reparses the previous pass's output, so one pass's removals can expose
            // patterns the next pass can act on.
            FlowText run = new(current, ru, en) {
                ExtraFillers = options.Fillers,
                ExtraBacktrack = options.Backtrack,
                StartsText = options.StartsText
            };
            run.DropHesitations();
            run.Commands();
            if (options.Backtrack) {
                run.SignalBacktrack();
            }
            run.DropParentheticals();
            if (options.Fillers) {
                run.DropFalseStarts();
            }
            run.DropStutters();
            run.Tidy();
            // Unedited runs are not rendered. The string comparison below still ends the loop when
            // a pass's edits reproduce the same text.
            if (!run.Edited) {
                break;
            }
            string next = run.Rendered;
            if (next == current) {
                break;
            }
            current = next;
        }
        return current;
    }

    /// <summary>Whether the text is a spoken command.</summary>
    /// <param name="term">
    /// The candidate text.
    /// </param>
    public static bool IsSpokenCommand(string term) {
        // The term is normalised first, so case, ё and surrounding punctuation do not affect the
        // match.
        return IsSpokenCommand(CommandWords(term));
    }

    /// <inheritdoc cref="IsSpokenCommand(string)"/>
    /// <param name="words">
    /// The word run from <see cref="CommandWords(string)"/>, looked up in
    /// <see cref="FlowText.SpokenCommands"/>.
    /// </param>
    public static bool IsSpokenCommand(IReadOnlyList<string> words) {
        // SpokenCommands keys are words joined by single spaces. An empty run is never a command.
        return words.Count > 0 && FlowText.SpokenCommands.Contains(string.Join(" ", words));
    }

    /// <summary>
    /// Splits text into lower-cased words as commands are written: ё folded onto е, and
    /// apostrophes and hyphens trimmed from the edges of each word.
    /// </summary>
    public static List<string> CommandWords(string text) {
        List<string> words = [];
        List<int> word = [];

        void Flush() {
            while (word.Count > 0 && IsEdgeMark(word[^1])) {
                word.RemoveAt(word.Count - 1);
            }
            // The trailing edge marks are already gone, so if no start is found the word held only
            // marks and is dropped. For example, "-'-" yields nothing and "'ok-" yields "ok".
            int start = word.FindIndex(v => !IsEdgeMark(v));
            if (start >= 0) {
                words.Add(Chars.FromScalars(word.Skip(start)));
            }
            word.Clear();
        }

        foreach (Rune rune in text.EnumerateRunes()) {
            int v = rune.Value;
            bool inWord;
            if (v < 128) {
                // ASCII apostrophes and hyphens stay inside words, so "don't" and "so-called"
                // remain one word.
                inWord = v is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '\'' or '-';
            } else if (v is >= '\u0400' and <= '\u045F') {
                inWord = true;
            } else {
                UnicodeCategory category = Chars.Category(v);
                bool combining = category is UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.SpacingCombiningMark
                    or UnicodeCategory.EnclosingMark;
                // A combining mark joins only a word already begun. A leading mark splits like
                // punctuation and is dropped.
                inWord = combining
                    ? word.Count > 0
                    : v == '\u2019' || Chars.IsAlphabetic(v) || Chars.IsNumeric(v);
            }

            if (!inWord) {
                Flush();
            } else if (v is >= 'A' and <= 'Z') {
                word.Add(v + 32);
            } else if (v is '\u0401' or '\u0451') {
                word.Add('\u0435');
            } else if (v is >= '\u0400' and <= '\u042F') {
                // Ѐ..Џ (U+0400–U+040F) sit 80 below their lower case, and А..Я sit 32 below. For
                // example, U+0403 becomes U+0453 and U+0410 becomes U+0430.
                word.Add(v < '\u0410' ? v + 80 : v + 32);
            } else if (v < 128 || v is >= '\u0430' and <= '\u045F') {
                word.Add(v);
            } else {
                word.AddRange(Chars.Scalars(Chars.Lower(char.ConvertFromUtf32(v))));
            }
        }
        Flush();
        return words;
    }

    static bool IsEdgeMark(int v) {
        return v is '\'' or '-' or '\u2019';
    }

    /// <summary>
    /// Whether the words hold every word of some command phrase, or both "i" and "mean".
    /// </summary>
    public static bool MayResolveCommand(IReadOnlyList<string> words) {
        HashSet<string> present = [.. words];
        // && binds tighter than ||. A phrase matches when all of its words appear anywhere in any
        // order, not as a contiguous run.
        return FlowText.CommandPhrases.Any(p => p.All(present.Contains))
            || present.Contains("i") && present.Contains("mean");
    }
}

/// <summary>
/// A token of the transcript, a word, a mark or a space, with the key words are compared by.
/// </summary>
struct Token {
    public TokenKind Kind;
    public string Text;
    public string Key;
    public bool Cyrillic;
    public int AfterFillers;

    /// <param name="kind">The token's character class.</param>
    /// <param name="text">The whole token as written.</param>
    public Token(TokenKind kind, string text) {
        Kind = kind;
        Text = text;
        AfterFillers = 0;
        // Marks and spaces compare by their exact text and never count as Cyrillic.
        if (kind != TokenKind.Word) {
            Key = text;
            Cyrillic = false;
            return;
        }
        (Key, Cyrillic) = WordKey.Of(text);
    }

    /// <summary>A single space token.</summary>
    public static Token Space => new(TokenKind.Space, " ");

    /// <summary>A mark that ends a sentence, the ellipsis included.</summary>
    public readonly bool IsTerminal =>
        Kind is TokenKind.Mark && Key is "." or "!" or "?" || IsEllipsis;

    /// <summary>Three or more dots, or "…".</summary>
    public readonly bool IsEllipsis =>
        Kind is TokenKind.Mark && (
            Key == "…" || (Key.Length >= 3 && Key.All(c => c == '.')));

    /// <summary>A comma or an ellipsis.</summary>
    public readonly bool IsSoft =>
        Kind is TokenKind.Mark && (Key == "," || IsEllipsis);

    /// <summary>A punctuation mark another mark may replace.</summary>
    public readonly bool IsReplaceable =>
        Kind is TokenKind.Mark && (Key is ".." or "!" or "," or "." or ":" or ";" or "?" || IsEllipsis);

    /// <summary>An opening bracket or quote.</summary>
    public readonly bool IsOpening =>
        Kind is TokenKind.Mark && Key is "(" or "[" or "{"
            or "«" or "‘" or "“" or "„";

    /// <summary>A closing bracket or quote.</summary>
    public readonly bool IsClosing => Kind is TokenKind.Mark && Key is ")" or "]" or "}" or "»" or "”" or "’";

    /// <summary>A straight double or single quote.</summary>
    public readonly bool IsStraightQuote => Kind is TokenKind.Mark && Key is "\"" or "'";

    /// <summary>Whether the first character is upper case.</summary>
    public readonly bool StartsUpper => Chars.IsUpper(Chars.First(Text));

    /// <summary>Whether no character is upper case.</summary>
    public readonly bool AllLower => !Chars.Of(Text).Any(Chars.IsUpper);
}

/// <summary>
/// A growable array of tokens with access by reference and range splices.
/// </summary>
sealed class TokenList {
    Token[] items;
    public int Count { get; private set; }

    public TokenList(int capacity = 16) {
        // A minimum of 4 keeps doubling growth meaningful for tiny requests.
        items = new Token[Math.Max(4, capacity)];
    }

    /// <summary>
    /// The index must be below Count; slots from Count up to capacity hold default tokens.
    /// </summary>
    public ref Token this[int i] => ref items[i];

    void Grow(int needed) {
        if (needed <= items.Length) {
            return;
        }
        // Doubling keeps appends amortised constant; a large insert grows straight to the size it
        // needs.
        Array.Resize(ref items, Math.Max(needed, items.Length * 2));
    }

    public void Add(Token tok) {
        Grow(Count + 1);
        items[Count++] = tok;
    }

    public void Insert(int at, Token tok) {
        InsertRange(at, [tok]);
    }

    public void InsertRange(int at, IReadOnlyList<Token> toks) {
        Grow(Count + toks.Count);
        // The tail is shifted right before the gap is filled. at must lie in 0..Count; at == Count
        // copies nothing.
        Array.Copy(items, at, items, at + toks.Count, Count - at);
        for (int i = 0; i < toks.Count; i++) {
            items[at + i] = toks[i];
        }
        Count += toks.Count;
    }

    public void RemoveRange(int lo, int hi) {
        if (hi <= lo) {
            return;
        }
        // Ranges are half-open [lo, hi).
        Array.Copy(items, hi, items, lo, Count - hi);
        Count -= hi - lo;
        // Vacated slots are reset to default so they no longer reference strings.
        Array.Clear(items, Count, hi - lo);
    }

    public void Replace(int lo, int hi, IReadOnlyList<Token> toks) {
        RemoveRange(lo, hi);
        InsertRange(lo, toks);
    }

    public void RemoveLast() {
        // Count must be positive.
        items[--Count] = default;
    }

    public ref Token Last => ref items[Count - 1];
}

/// <summary>
/// Comparison keys for words: lower-cased with ё folded onto е, and whether the word holds
/// Cyrillic letters.
/// </summary>
static class WordKey {
    public static (string Key, bool Cyrillic) Of(string text) {
        bool ascii = true;
        bool upper = false;
        bool cyrillic = false;
        foreach (char c in text) {
            if (c < 128) {
                if (c is >= 'A' and <= 'Z') {
                    upper = true;
                }
            } else if (c is >= '\u0400' and <= '\u045F') {
                cyrillic = true;
                // Below 'а' means upper case. ё is also flagged so that the rewrite below folds it
                // onto е; otherwise the text would be returned unchanged with ё in the key.
                if (c < 'а' || c == 'ё') {
                    upper = true;
                }
            } else {
                // Anything outside ASCII and U+0400–U+045F takes the general lower-casing path
                // below, where Cyrillic is tested over the wider U+0400–U+04FF range.
                ascii = false;
                break;
            }
        }
        if (ascii) {
            if (!upper) {
                return (text, cyrillic);
            }
            StringBuilder sb = new(text.Length);
            foreach (char c in text) {
                // Ё and ё are tested before the U+0400–U+040F range that holds Ё, so they fold
                // onto е rather than onto ё. For example, 'Ѓ' U+0403 + 80 gives 'ѓ' U+0453.
                sb.Append(c is >= 'A' and <= 'Z' or >= '\u0410' and <= '\u042F' ? (char)(c + 32)
                    : c is '\u0401' or '\u0451' ? '\u0435'
                    : c is >= '\u0400' and <= '\u040F' ? (char)(c + 80)
                    : c);
            }
            return (sb.ToString(), cyrillic);
        }
        string key = Chars.Lower(text);
        cyrillic = key.Any(c => c is >= '\u0400' and <= '\u04FF');
        if (cyrillic && key.Contains('ё')) {
            key = key.Replace('ё', 'е');
        }
        return (key, cyrillic);
    }
}

/// <summary>
/// A string read by Unicode scalar: the scalar values, and the UTF-16 offset each one starts
/// at, with the string's length as the last offset.
/// </summary>
readonly struct ScalarText {
    public readonly string S;
    public readonly int[] U;
    public readonly int[] Off;

    public ScalarText(string s) {
        S = s;
        List<int> chars = new(s.Length), at = new(s.Length + 1);
        for (int i = 0; i < s.Length;) {
            at.Add(i);
            // An unpaired surrogate is kept as its own scalar value.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) {
                chars.Add(char.ConvertToUtf32(s[i], s[i + 1]));
                i += 2;
            } else {
                chars.Add(s[i]);
                i++;
            }
        }
        // Off has Length + 1 entries, so Sub(lo, Length) reaches the end. For example, "a😀" gives
        // U = [0x61, 0x1F600] and Off = [0, 1, 3].
        at.Add(s.Length);
        U = chars.ToArray();
        Off = at.ToArray();
    }

    /// <summary>The number of scalars.</summary>
    public int Length => U.Length;
    public string Sub(int lo, int hi) => S[Off[lo]..Off[hi]];
}
