namespace Selnerex.Core.Text;

public static class TextJoin
{
    /// <summary>
    /// Text after the last newline, or all of it if there is none.
    /// </summary>
    public static string CaretLine(string before)
    {
        for (var i = before.Length - 1; i >= 0; i--)
            if (Chars.IsNewlineScalar(before[i])) return before[(i + 1)..];
        return before;
    }

    public static string Joined(string text, string before)
    {
        // A space separates the dictation from the text before the caret,
        // unless either side already has whitespace there or the caret is
        // at the beginning of a line.
        var prior = Chars.Last(before);
        var first = Chars.First(text);
        // If either side is empty, no space is added.
        if (prior is null || first is null) return text;
        if (Chars.IsWhitespace(prior) || Chars.IsWhitespace(first) || Chars.IsNewline(prior)) return text;
        // No space after an opening delimiter, nor before closing
        // punctuation: "Очень (ещё".
        if (Chars.In(prior, "([{«„“‘\"'/-–—@#")) return text;
        if (Chars.In(first, ".,;:!?…)]}»”’%")) return text;
        // No space goes between two CJK characters.
        if (IsCJK(prior) && IsCJK(first)) return text;
        return " " + text;
    }

    // Joins the dictation to the text on both sides of the caret: no
    // doubled sentence enders, and a space before a word after the caret.
    public static string Joined(string text, string before, string after)
    {
        var first = Chars.First(text);
        var last = Chars.Last(text);
        if (first is null || last is null) return text;
        var text2 = text;
        var after1 = Chars.First(after);

        if (after1 is not null && Chars.In(after1, ".!?…。！？") && Chars.In(last, ".!?…。！？"))
        {
            // The dictation ends on sentence enders and the text after the
            // caret starts with the same ones: "Сегодня пятница.|" + "."
            // must not give "Сегодня пятница..".
            var chars = Chars.Of(text);
            var count = 0;
            for (var k = chars.Length - 1; k >= 0 && Chars.In(chars[k], ".!?…。！？"); k--) count++;
            // A dictation made only of sentence enders is left whole.
            if (count < chars.Length)
            {
                var journal = Chars.Of(after);
                var linked = new List<string>();
                var offset = 0;
                // At most as many enders are compared as the dictation ends with.
                while (offset < Math.Min(count, journal.Length) && Chars.In(journal[offset], ".!?…。！？"))
                    linked.Add(journal[offset++]);
                while (linked.Count > 0 && !chars[^linked.Count..].SequenceEqual(linked)) linked.RemoveAt(linked.Count - 1);
                if (linked.Count > 0) text2 = Chars.DropLast(text2, linked.Count);
            }
        }
        else if (after1 is not null && (Chars.IsLetter(after1) || Chars.IsNumber(after1)))
        {
            // A period before a lowercase word after the caret is dropped,
            // and a word after the caret gets a space in front of it.
            if (last == "." && Chars.IsLower(after1)
                && Chars.IsLower(Chars.Last(Chars.DropLast(text, 1)))) text2 = Chars.DropLast(text2, 1);
            // The space is added only if the dictation ends in a word character or closing
            // punctuation and the next script uses spaces.
            if ((Chars.IsLetter(last) || Chars.IsNumber(last) || Chars.In(last, ".,;:!?…)]}»”’\"")) && !Unspaced(after1)) text2 += " ";
        }

        // Between two scripts written without spaces no space is added.
        var prior = Chars.Last(before);
        // This returns before Joined, so no space goes in front either.
        if (prior is not null && Unspaced(prior) && Unspaced(first)) return text2;
        return Joined(text2, before);
    }

    private static bool Unspaced(string character)
    {
        if (IsCJK(character)) return true;
        var value = Chars.FirstScalar(character);
        // Besides IsCJK: CJK symbols, supplementary-plane ideographs, and the Myanmar, Khmer and
        // Thai blocks.
        return value is (>= 0x3000 and <= 0x303F) or (>= 0x20000 and <= 0x323AF)
            or (>= 0x1000 and <= 0x109F) or (>= 0x1780 and <= 0x17FF) or (>= 0x0E00 and <= 0x0E7F);
    }

    // Lowers the first word when it continues a sentence, and drops a
    // final period that would stand before a continuation after the caret.
    public static string Fitted(string text, string before, string after, IReadOnlyList<string>? keeping = null)
    {
        keeping ??= Array.Empty<string>();
        var fitted = text;
        var head = Chars.First(fitted);
        if (head is not null && Chars.IsUpper(head) && ContinuesSentence(before) && LowersFirstWord(fitted, keeping))
            fitted = Chars.Lower(head) + fitted[head.Length..];
        string? following = null;
        // Only spaces and tabs are skipped; a newline is the following character and never removes
        // the period.
        foreach (var scalar in Chars.Of(after))
        {
            if (scalar != " " && scalar != "\t")
            {
                following = scalar;
                break;
            }
        }
        // A text ending in two or more periods keeps them all.
        if (following is not null && fitted.EndsWith('.') && !fitted.EndsWith("..", StringComparison.Ordinal))
        {
            var continues = (Chars.IsLetter(following) && Chars.IsLower(following)) || Chars.In(following, ",;:!?…");
            // A period before "." always goes. Before a lowercase word or ",;:!?…" it goes unless
            // it closes an abbreviation, so "etc." stays before ",".
            if (following == "." || (continues && !EndsWithAbbreviation(fitted))) fitted = fitted[..^1];
        }
        return fitted;
    }

    // Short words whose final period marks an abbreviation rather than
    // the end of a sentence.
    internal static readonly HashSet<string> Abbreviations =
    [
        "etc", "vs", "inc", "ltd", "corp", "approx", "mr", "mrs", "dr", "jr", "sr", "st",
        "др", "пр", "руб", "коп", "тыс", "стр", "ул", "гг", "вв",
    ];

    internal static bool EndsWithAbbreviation(string text)
    {
        if (!text.EndsWith('.')) return false;
        var prev = text[..^1];
        // The word itself ends with a letter, not with punctuation after a space.
        if (!Chars.IsLetter(Chars.Last(prev))) return false;
        // The last word without its leading punctuation.
        var words = Chars.SplitWhitespace(prev);
        if (words.Count == 0) return false;
        var word = Chars.Of(words[^1]);
        var index = 0;
        while (index < word.Length && !Chars.IsLetter(word[index])) index++;
        var tail = Chars.Join(word, index, word.Length);
        // The final period is already removed: "U.S." splits into "U" and "S".
        var parts = tail.Split('.');
        // An initialism from separate letters ("U.S.", "г.р.", "м.б."):
        // an abbreviation, if every part has one to three letters.
        if (parts.Length > 1) return parts.All(p => Chars.Count(p) is >= 1 and <= 3 && Chars.Of(p).All(Chars.IsLetter));
        // A single Cyrillic letter is an abbreviation, but the pronoun
        // "я." ends a sentence.
        var lower = Chars.Lower(tail);
        if (Chars.Count(lower) == 1)
        {
            var value = Chars.FirstScalar(lower);
            // а–я plus ё.
            if (value is >= '\u0430' and <= '\u044F' or '\u0451') return lower != "я";
        }
        return Abbreviations.Contains(lower);
    }

    // Does the text before the caret on the current line continue a
    // sentence: it ends with a letter, digit, comma, semicolon or colon.
    // A line start does not count; only the caret's line is looked at.
    internal static bool ContinuesSentence(string before)
    {
        var line = Chars.Of(CaretLine(before));
        var position = line.Length - 1;
        while (position >= 0 && Chars.IsWhitespace(line[position])) position--;
        if (position < 0) return false;
        var last = line[position];
        if (Chars.IsLetter(last) || Chars.IsNumber(last) || Chars.In(last, ",;:")) return true;
        // A dash also starts a list item ("- a\n- "), so it only counts
        // after a word: "Привет -" has one.
        if (!Chars.In(last, "-–—")) return false;
        position--;
        while (position >= 0 && Chars.IsWhitespace(line[position])) position--;
        return position >= 0 && (Chars.IsLetter(line[position]) || Chars.IsNumber(line[position]));
    }

    // Whether the capitalized first word of the dictation may be lowered
    // when it continues a sentence: only common words, not words seen
    // capitalized at the start of the kept texts.
    internal static bool LowersFirstWord(string text, IReadOnlyList<string> keeping)
    {
        var word = FirstWord(text);
        // A word with a capital after its first letter is kept as written.
        if (word.Length == 0 || Chars.Of(Chars.DropFirst(word, 1)).Any(Chars.IsUpper)) return false;
        // English "I" and its contractions always stay capitalized.
        if (word == "I" || word.StartsWith("I'", StringComparison.Ordinal) || word.StartsWith("I’", StringComparison.Ordinal)) return false;
        var lower = Chars.Lower(word);
        // "May" and "will" stay capitalized, and "New" stays before a
        // capitalized word.
        if (lower is "may" or "will") return false;
        if (lower == "new")
        {
            var tail = Chars.Of(Chars.DropFirst(text, Chars.Count(word)));
            var k = 0; while (k < tail.Length && Chars.IsWhitespace(tail[k])) k++;
            if (k < tail.Length && Chars.IsUpper(tail[k])) return false;
        }
        var russian = lower.Any(c => c is >= '\u0400' and <= '\u04FF');
        // A word that starts a kept text capitalized is treated as a name;
        // Cyrillic words also match other forms of the same word.
        foreach (var kept in keeping)
        {
            var earlier = FirstWord(kept);
            var breaks = Chars.First(earlier);
            if (breaks is not null && Chars.IsUpper(breaks) && (earlier == word || (russian && SameRussianWord(Chars.Lower(earlier), lower)))) return false;
        }
        // A curly apostrophe is looked up as a straight one.
        return FrequentWords.ContainsLowercase(lower.Replace("’", "'"));
    }

    private static bool SameRussianWord(string a, string b)
    {
        var first = Chars.Of(a);
        var second = Chars.Of(b);
        var count = 0; while (count < first.Length && count < second.Length && first[count] == second[count]) count++;
        // Same word if they share at least 3 leading characters and each has at most 2 more:
        // "москва" and "москве".
        return count >= 3 && first.Length - count <= 2 && second.Length - count <= 2;
    }

    private static string FirstWord(string text)
    {
        var letters = new List<string>();
        var chars = Chars.Of(text);
        foreach (var scalar in chars)
        {
            if (Chars.IsLetter(scalar)) letters.Add(scalar);
            else if (Chars.In(scalar, "'’-") && letters.Count > 0 && Chars.IsLetter(letters[^1])) letters.Add(scalar);
            else break;
        }
        // Trailing apostrophe or dash is not part of the word.
        while (letters.Count > 0 && !Chars.IsLetter(letters[^1])) letters.RemoveAt(letters.Count - 1);
        return string.Concat(letters);
    }

    // A character in the CJK ranges: no spaces are placed between such characters.
    internal static bool IsCJK(string c)
    {
        if (c is null or not { Length: > 0 }) return false;
        var value = Chars.FirstScalar(c);
        return value is >= '\u4E00' and <= '\u9FFF'           // CJK ideographs
            or >= '\u3400' and <= '\u4DBF'                    // CJK extension A
            or >= '\u3000' and <= '\u303F'                    // CJK symbols and punctuation
            or >= '\u3040' and <= '\u30FF'                    // Kana
            or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF'; // CJK compatibility, fullwidth forms
    }
}
