using System.Globalization;
using System.Text;

namespace Selnerex.Core.Text;

public static class Snippets
{
    /// <summary>Masking phrases needs a placeholder per phrase; this is the ceiling.</summary>
    internal const int PlaceholderCount = 0x1000;

    /// <summary>
    /// A phrase with its whitespace and punctuation removed and its letters lowercased — what a heard
    /// utterance is compared and looked up by. `RoughBay Critical vulnerability.` keys as
    /// `roughbaycriticalvulnerability`.
    /// Empty when nothing of the phrase can be said.
    /// </summary>
    public static string Key(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var rune in Chars.Lower(s).EnumerateRunes())
        {
            var v = rune.Value;
            if (v == 'ё') { sb.Append('е'); continue; }
            var c = Chars.Category(v);
            // Everything but combining marks, decimal digits and alphabetic scalars is dropped, so
            // `Mission 1.4.8` keys as `mission148`.
            if (c is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                     or UnicodeCategory.EnclosingMark or UnicodeCategory.DecimalDigitNumber || Chars.IsAlphabetic(v))
                sb.Append(rune.ToString());
        }
        return sb.ToString();
    }

    // Whitespace, line breaks and NEL, as well as the line, paragraph and space separators.
    private static bool IsWhitespaceOrNewline(int v) =>
        v is >= 0x09 and <= 0x0d or 0x85 || Chars.Category(v) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.SpaceSeparator;

    /// <summary>What a snippet's trigger stands for, when the line as a whole is one of them.</summary>
    public static Expansion? ExpansionOf(string text, IReadOnlyList<Text.Snippet> snippets, string heard = "")
    {
        if (snippets.Count == 0) return null;

        // Build the lookup once.
        var lookup = new Dictionary<string, int>();
        for (var j = 0; j < snippets.Count; j++)
        {
            var k = Key(snippets[j].Trigger);
            // The first snippet holding a key wins, and a trigger that keys to empty can never be
            // matched.
            if (k.Length > 0 && !lookup.ContainsKey(k)) lookup[k] = j;
        }
        if (lookup.Count == 0) return null;

        // What was actually heard, when it is a trigger itself: that snippet is the one
        // spoken when nothing else in the line is.
        var heardKey = Key(heard);

        int? wholeLine = heardKey.Length == 0 ? null : lookup.TryGetValue(heardKey, out var h) ? h : null;

        // A line holding any of these symbols or control characters is taken as the heard
        // snippet whole, or as none.
        if (text.EnumerateRunes().Any(r => r.Value switch
        {
            '<' or '>' or '*' or '#' or '-' or '+' or '=' or '/' or '\\' or '(' or ')' or '[' or ']' or '{' or '}'
                or '|' or '^' or '~' or ':' or ';'
                or '%' or '&' or '@' or '`' => true,
            _ when Chars.Category(r.Value) == UnicodeCategory.Control && !IsWhitespaceOrNewline(r.Value) => true,
            _ => false,
        }))
        {
            return wholeLine is { } w ? new Expansion(Placeholder(0), [snippets[w].Text]) : null;
        }

        // One pass over the line's phrases.
        var masked = new StringBuilder();
        var parts = new List<string>();
        var plain = 0;
        foreach (var (start, end) in Phrases(text))
        {
            // Placeholders run from U+E000 to U+EFFF. Once 0x1000 phrases are masked, the rest of
            // the line stays plain.
            if (parts.Count >= PlaceholderCount) break;
            var k = start;
            // A phrase is masked only when its whole key is a trigger, never when just part of it
            // matches.
            if (!lookup.TryGetValue(Key(text[k..end]), out var i)) continue;

            // plain is the end of the last masked phrase. Phrases come in order, so the copied
            // length is never negative.
            masked.Append(text, plain, k - plain);
            masked.Append(Placeholder(parts.Count));
            parts.Add(snippets[i].Text);
            plain = end;
        }
        masked.Append(text, plain, text.Length - plain);

        var partial = parts.Count == 0 ? null : new Expansion(masked.ToString(), parts);

        // What was spoken is one snippet, unless the line is nothing but its snippets.
        if (partial?.Whole == true) return partial;
        // Otherwise the heard trigger wins, and without one the partial masking, or null, is
        // returned.
        return wholeLine is { } whole ? new Expansion(Placeholder(0), [snippets[whole].Text]) : partial;
    }

    /// <summary>
    /// The positions of a line's phrases — the runs between line breaks and sentence
    /// terminators, trimmed of whitespace at both ends.
    /// </summary>
    internal static List<(int Start, int End)> Phrases(string text)
    {
        // Split the text once into its scalars, and the offsets they start at.
        var chars = Chars.Of(text);
        // bounds must hold one more offset than chars, the text's end, because run reads
        // bounds[upper] with upper up to chars.Length.
        var bounds = Chars.Bounds(text);
        var output = new List<(int Start, int End)>();

        // The run since the last line break or terminator, trimmed by scanning for whitespace
        // from each end — so a phrase never starts or ends on a space.
        void run(int lower, int upper)
        {
            while (lower < upper && Chars.IsWhitespace(chars[lower])) lower++;
            while (upper > lower && Chars.IsWhitespace(chars[upper - 1])) upper--;
            if (lower < upper) output.Add((bounds[lower], bounds[upper]));
        }

        // A line break ends a phrase: a snippet never spans one. A full stop between digits
        // is the number in `Mission 1.4.8`.
        int start = 0, i = 0;
        while (i < chars.Length)
        {
            var c = chars[i];
            if (Chars.IsNewline(c))
            {
                run(start, i);
                i++;
                start = i;
                continue;
            }
            // A run of terminators is one break, and any closing quotes and brackets
            // going with it: `Aren't they?"`.
            if (Terminators.Contains(c))
            {
                // In `1.4.8` each full stop is followed by a digit rather than whitespace, so no
                // break is made and the scan resumes past it.
                var end = i + 1;
                while (end < chars.Length && Terminators.Contains(chars[end])) end++;
                while (end < chars.Length && Closers.Contains(chars[end])) end++;
                // A phrase ends only where the text ends or whitespace follows.
                if (end == chars.Length || Chars.IsWhitespace(chars[end])) { run(start, end); start = end; }
                i = end;
                continue;
            }
            i++;
        }
        // The text after the last break is a phrase too.
        run(start, chars.Length);
        return output;
    }

    /// <summary>
    /// i must stay below PlaceholderCount so the scalar is one BMP unit inside the range
    /// PlaceholderIndex reads.
    /// </summary>
    internal static string Placeholder(int i) => ((char)(0xE000 + i)).ToString();

    internal static int? PlaceholderIndex(int v) => v is >= 0xE000 and < 0xF000 ? v - 0xE000 : null;

    /// <summary>Sentence terminators, ASCII and full-width, and the ellipsis.</summary>
    private static readonly HashSet<string> Terminators = ["\u002e", "\u0021", "\u003f", "…", "\u3002", "\uff01", "\uff1f"];

    /// <summary>Closing quotes and brackets, joined to the terminator ending their run:
    /// `"Aren't they?"` is one break, not two. After a terminator only.</summary>
    private static readonly HashSet<string> Closers = ["\"", "'", "»", "”", "’", ")", "]", "}", "›"];

    /// <summary>Common short English words — said alone, one is an acknowledgement or a
    /// command, not a snippet's trigger.</summary>
    internal static readonly HashSet<string> CommonEnglish = FlowText.W("great cool nice perfect fine awesome sorry bye goodbye hey cheers welcome exactly absolutely correct agreed true\nfalse wow lol yep nope done got noted thx ty np stop cancel next send delete undo enter test hmm sounds congrats");

    /// <summary>
    /// Whether a trigger is made of common words: every word of it frequent, or a single word
    /// that is common English or common Russian.
    /// </summary>
    public static bool IsCommonTrigger(string trigger)
    {
        // Hyphens and apostrophes inside words are kept and trimmed at the ends, and ’ becomes ',
        // so `don’t` and `don't` look up alike.
        var parts = Chars.Split(Chars.Lower(trigger), c =>
            !(Chars.IsLetter(c) || Chars.IsNumber(c)
              || c is "-" or "'" or "’"))
            .Select(w => w.Trim('-', '\'', '’').Replace('’', '\'')).Where(w => w.Length > 0).ToList();
        if (parts.Count == 0) return false;

        if (parts.All(FrequentWords.ContainsLowercase)) return true;

        if (parts.Count != 1) return false;
        var word = parts[0];
        if (CommonEnglish.Contains(word)) return true;
        // Only lowercase а–я, ё and hyphen reach the Russian lookup, and any other Cyrillic letter
        // gives false.
        return word.All(c => c is (>= 'а' and <= 'я') or 'ё' or '-')
               && RussianWords.IsCommon(word);
    }

    /// <summary>A line with its snippets' triggers masked by placeholders, and the texts
    /// those placeholders stand for.</summary>
    public sealed class Expansion : IEquatable<Expansion>
    {
        public string Masked { get; }

        public IReadOnlyList<string> Texts { get; }

        internal Expansion(string masked, IReadOnlyList<string> texts)
        {
            Masked = masked;
            Texts = texts;
        }

        /// <summary>Whether the line is nothing but its snippets and whitespace.</summary>
        public bool Whole =>
            Masked.EnumerateRunes().All(r => PlaceholderIndex(r.Value).HasValue || IsWhitespaceOrNewline(r.Value));

        public int Count => Texts.Count;

        /// <summary>
        /// The text with each placeholder put back as its snippet; null when a placeholder
        /// is unknown, repeated or missing.
        /// </summary>
        public string? Restore(string text)
        {
            var sb = new StringBuilder();
            var used = new bool[Texts.Count];
            var afterNewline = false;
            foreach (var rune in text.EnumerateRunes())
            {
                if (PlaceholderIndex(rune.Value) is { } i)
                {
                    // An index past Texts, or one seen twice, fails the whole restore.
                    if (i >= Texts.Count || used[i]) return null;
                    used[i] = true;
                    var snippet = Texts[i];
                    // A snippet starting with a line break takes away the single space before it.
                    if (Chars.IsNewline(Chars.First(snippet)) && sb.Length > 0 && sb[sb.Length - 1] == ' ')
                        sb.Length--;
                    sb.Append(snippet);
                    // After a snippet ending with a line break, the first space that follows is
                    // dropped, and any further ones stay.
                    afterNewline = Chars.IsNewline(Chars.Last(snippet));
                }
                else if (afterNewline && rune.Value == ' ')
                {
                    afterNewline = false;
                }
                else
                {
                    afterNewline = false;
                    sb.Append(rune.ToString());
                }
            }
            // Every placeholder must appear exactly once.
            return used.All(u => u) ? sb.ToString() : null;
        }

        public string Plain => Restore(Masked) ?? Masked;

        public bool Equals(Expansion? other) =>
            other != null && Masked == other.Masked && Texts.SequenceEqual(other.Texts);

        public override bool Equals(object? obj) => Equals(obj as Expansion);

        /// <summary>
        /// Hashing Masked alone agrees with Equals, since equal expansions always share Masked.
        /// </summary>
        public override int GetHashCode() => Masked.GetHashCode();
    }
}
