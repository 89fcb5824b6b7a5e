using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Core.Text;

/// Works out what an edit of a history entry corrected: the words that
/// differ once the words shared at both ends are set aside, one word or two
/// joined by a single space, or nothing when the edit is not such a
/// correction.
public static class WordCorrections
{
    public static Replacement? ReplacementOf(string original, string edited)
    {
        if (original == edited)
        {
            return null;
        }

        // The extra characters let apostrophes and hyphens stay inside a word run.
        List<(int Start, int Length)> beforeWords
            = IcuScan.Runs(
                original,
                IcuScan.IsWordScalar,
                v => v is '\'' or '-' or '’'
            );
        List<(int Start, int Length)> afterWords
            = IcuScan.Runs(
                edited,
                IcuScan.IsWordScalar,
                v => v is '\'' or '-' or '’'
            );
        int head = 0;
        int before = beforeWords.Count;
        int after = afterWords.Count;
        // Shared words are matched by exact text, case included, so a case change still counts as
        // a differing word.
        while (
            head < Math.Min(before, after)
            && original.Substring(
                beforeWords[head].Start,
                beforeWords[head].Length
            ) == edited.Substring(
                afterWords[head].Start,
                afterWords[head].Length
            )
        )
        {
            head++;
        }
        // Bounded by `head`, so the shared ends never overlap. Example: "call Anna now" against
        // "call Ana now" leaves only "Anna" and "Ana".
        while (
            head < Math.Min(before, after)
            && original.Substring(
                beforeWords[before - 1].Start,
                beforeWords[before - 1].Length
            ) == edited.Substring(
                afterWords[after - 1].Start,
                afterWords[after - 1].Length
            )
        )
        {
            before--;
            after--;
        }

        // A pure insertion or deletion, or more than two differing words on either side, is not a
        // correction.
        if (
            Span(beforeWords, head, before, original)
            is not (int fromAt, int fromLength)
            || Span(afterWords, head, after, edited)
            is not (int toAt, int toLength)
        )
        {
            return null;
        }

        string from = original.Substring(fromAt, fromLength);
        string to = edited.Substring(toAt, toLength);
        // Rebuilding the text must give the edit exactly. If punctuation or spacing also changed,
        // as in "now." becoming "now!", the edit is rejected.
        if (
            Chars.Count(from) > 64
            || Chars.Count(to) > 64
            || !Chars.Of(from).Any(Chars.IsLetter)
            || !Chars.Of(to).Any(Chars.IsLetter)
            || original.Substring(0, fromAt) + to
                + original.Substring(fromAt + fromLength) != edited
        )
        {
            return null;
        }
        // Capitalizing a sentence start, or swapping only common words, teaches nothing about the
        // speaker's vocabulary.
        if (SentenceCaseOnly(from, to) || Frequent(from) || Frequent(to))
        {
            return null;
        }
        // A multi-word replacement must read as one name spelled another
        // way; a single word must not turn into a different day or its
        // opposite.
        if (after - head > 1 || before - head > 1)
        {
            return ResemblesName(from, to) ? new Replacement(from, to) : null;
        }

        return ChangesMeaning(from, to) ? null : new Replacement(from, to);
    }

    /// Only letter case differs, and no word has a capital past its first
    /// letter: that is sentence case, not a correction of the speaker's
    /// vocabulary.
    internal static bool SentenceCaseOnly(string from, string to)
    {
        if (
            from == to
            || Chars.Lower(from) != Chars.Lower(to)
        )
        {
            return false;
        }

        // Holds every letter of `to`, whatever its case.
        List<string> upper = Chars.Of(to).Where(Chars.IsLetter).ToList();
        // A short word in capitals is an acronym, which is a correction.
        if (
            upper.Count >= 2
            && upper.Count <= 6
            && upper.All(Chars.IsUpper)
        )
        {
            return false;
        }

        // "anna" to "Anna" is sentence case. "deluca" to "DeLuca" has a capital after the first
        // letter, so it is kept as a correction.
        return !Chars.Split(to, ' ').Any(
            w => Chars.Of(Chars.DropFirst(w, 1)).Any(Chars.IsUpper)
        );
    }

    private static bool Frequent(string span)
    {
        List<string> words = Chars.Split(span, ' ');
        // An empty span is never frequent.
        return words.Count != 0
            && words.All(FrequentWords.Contains);
    }

    /// Word pairs of opposite meaning.
    private static readonly (
        HashSet<string> A, HashSet<string> B
    )[] Opposites =
    [
        (["да", "yes", "yep"], ["нет", "no", "nope"]),
        (
            ["можно", "разрешено", "allowed", "permitted"],
            ["нельзя", "запрещено", "forbidden", "prohibited"]
        ),
        (["верно", "true"], ["неверно", "false"]),
        (["включено", "on", "enabled"], ["выключено", "off", "disabled"]),
        (["can"], ["cannot", "can't", "can’t"]),
        (["allow"], ["deny"]),
    ];

    /// Spellings that name the days, mapped to the day's number.
    private static readonly Dictionary<string, int> Weekday = BuildWeekdays();

    private static Dictionary<string, int> BuildWeekdays()
    {
        string[] days =
        [
            // Cases and plurals stay with the day.
            "пн понедельник понедельника понедельнику понедельником понедельнике понедельники " +
            "понедельников понедельникам понедельниками понедельниках mon monday mondays",
            "вт вторник вторника вторнику вторником вторнике вторники " +
            "вторников вторникам вторниками вторниках tue tues tuesday tuesdays",
            "ср среда среды среде среду средой средою сред средам средами " +
            "средах wed wednesday wednesdays",
            "чт четверг четверга четвергу четвергом четверге четверги " +
            "четвергов четвергам четвергами четвергах thu thur thurs thursday thursdays",
            "пт пятница пятницы пятнице пятницу пятницей пятницею пятниц " +
            "пятницам пятницами пятницах fri friday fridays",
            "сб суббота субботы субботе субботу субботой субботою суббот " +
            "субботам субботами субботах sat saturday saturdays",
            "вс воскресенье воскресенья воскресенью воскресеньем воскресеньи " +
            "воскресений воскресеньям воскресеньями воскресеньях sun sunday sundays",
        ];
        var dictionary = new Dictionary<string, int>();
        // Only equality between day numbers is used, so the numbers just need to differ per day.
        for (int day = 0; day < days.Length; day++)
        {
            foreach (string word in days[day].Split(' '))
            {
                // A spelling listed under two days would keep the later day.
                dictionary[word] = day;
            }
        }

        return dictionary;
    }

    /// Whether the edit swaps one day for another, or a word for its
    /// opposite in either direction.
    private static bool ChangesMeaning(string from, string to)
    {
        string a = Chars.Lower(from);
        string b = Chars.Lower(to);
        if (
            Weekday.TryGetValue(a, out int earlier)
            && Weekday.TryGetValue(b, out int later)
        )
        {
            // A spelling of the same day, such as "пн" for "понедельник", is allowed. A different
            // day is not.
            return earlier != later;
        }

        return Opposites.Any(
            p => (p.A.Contains(a) && p.B.Contains(b))
                || (p.B.Contains(a) && p.A.Contains(b))
        );
    }

    /// The text span of the words from `lo` to `hi`: one word, or two with
    /// exactly one space between them. Null otherwise.
    private static (int Start, int Length)? Span(
        List<(int Start, int Length)> words, int lo, int hi, string text
    )
    {
        int count = hi - lo;
        // Zero words on a side means an insertion or deletion.
        if (count <= 0 || count > 2)
        {
            return null;
        }

        var (firstAt, _) = words[lo];
        var (lastAt, lastLength) = words[hi - 1];
        if (count == 2)
        {
            int gap = firstAt + words[lo].Length;
            // Exactly one ordinary space. Two spaces, a tab, a line break or punctuation between
            // the words rejects the span.
            if (text.Substring(gap, lastAt - gap) != " ")
            {
                return null;
            }
        }

        // Example: words at (5, 4) and (10, 3) give the span (5, 8).
        return (firstAt, lastAt + lastLength - firstAt);
    }

    /// Whether a multi-word edit reads as one spelling of one name rather
    /// than a rewording of a phrase: the same letters regrouped, or a
    /// Cyrillic spelling whose Latin reading resembles the Latin side.
    private static bool ResemblesName(string from, string to)
    {
        List<string> before = Chars.Split(Chars.Lower(from), ' ');
        List<string> after = Chars.Split(Chars.Lower(to), ' ');
        // Letters regrouped only, as in "new york" against "newyork".
        if (
            string.Concat(before) == string.Concat(after)
        )
        {
            return true;
        }

        // Otherwise only a Cyrillic spelling against a Latin one: read in
        // Latin letters, each word must resemble its counterpart.
        if (
            from.All(c => c == ' ' || IsCyrillicScript(c))
            && from.Length > 0
            && to.All(c => c == ' ' || (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z'))
            && to.Length > 0
        )
        {
            List<string> latin = Chars.Split(ToLatinFolded(Chars.Lower(from)), ' ');
            if (latin.Count == after.Count)
            {
                return latin.Zip(after).All(p => SimilarSpelling(p.First, p.Second));
            }

            // When the word counts differ, the single word on one side must
            // resemble none of the other side's parts alone, but their join.
            List<string> pieces = latin.Count > 1 ? latin : after;
            string whole = latin.Count == 1 ? latin[0] : after[0];
            return !pieces.Any(p => SimilarSpelling(p, whole))
                && SimilarSpelling(string.Concat(pieces), whole);
        }

        return false;
    }

    /// Cyrillic letters:
    /// U+0400–052F CYRILLIC and CYRILLIC SUPPLEMENT,
    /// U+1C80–1C8F CYRILLIC EXTENDED-C, U+1D2B and U+1D78,
    /// U+2DE0–2DFF CYRILLIC EXTENDED-A, U+A640–A69F CYRILLIC EXTENDED-B,
    /// U+FE2E–FE2F combining half marks.
    private static bool IsCyrillicScript(char c) =>
        c is >= '\u0400' and <= '\u04FF'
            or >= '\u0500' and <= '\u052F'
            or >= '\u1C80' and <= '\u1C8F'
            or >= '\u1D2B' and <= '\u1D2B'
            or >= '\u1D78' and <= '\u1D78'
            or >= '\u2DE0' and <= '\u2DFF'
            or >= '\uA640' and <= '\uA69F'
            or >= '\uFE2E' and <= '\uFE2F';

    /// Recognizably the same spelling: the same letter at both ends, and a
    /// common subsequence of at least two thirds of the longer word.
    private static bool SimilarSpelling(string a, string b)
    {
        string[] x = Chars.Of(a), y = Chars.Of(b);
        if (x.Length == 0 || y.Length == 0)
        {
            // Two empty words match, and one empty word matches nothing.
            return x.Length == 0 && y.Length == 0;
        }

        if (x[0] != y[0] || x[x.Length - 1] != y[y.Length - 1])
        {
            return false;
        }
        int longest = Lcs(x, y);
        // Example: "anna" against "ana" has the same ends and a common run of 3, and 3 × 3 ≥ 2 ×
        // 4, so they match.
        return 3 * longest >= 2 * Math.Max(x.Length, y.Length);
    }

    private static int Lcs(string[] a, string[] b)
    {
        // One row of the LCS table. `diagonal` holds the previous row's value at j − 1, which is
        // overwritten as the row is filled.
        var row = new int[b.Length + 1];
        for (int i = 1; i <= a.Length; i++)
        {
            int diagonal = 0;
            for (int j = 1; j <= b.Length; j++)
            {
                int above = row[j];
                row[j] = a[i - 1] == b[j - 1]
                    ? diagonal + 1
                    : Math.Max(row[j], row[j - 1]);
                diagonal = above;
            }
        }

        return row[b.Length];
    }

    /// Each Cyrillic letter replaced by one Latin reading; any other
    /// character stays as typed.
    internal static string ToLatinFolded(string lower)
    {
        var s = new System.Text.StringBuilder(lower.Length + 4);
        // Only lowercase letters are mapped, so callers lower the text first. Several letters
        // share one Latin letter, as "ж" and "з" both give "z", so the result only serves
        // comparison.
        foreach (char ch in lower)
        {
            s.Append(ch switch
            {
                'а' => "a", 'б' => "b", 'в' => "v", 'г' => "g",
                'д' => "d", 'е' => "e", 'ё' => "e", 'ж' => "z", 'з' => "z",
                'и' => "i", 'й' => "j", 'к' => "k", 'л' => "l",
                'м' => "m", 'н' => "n", 'о' => "o", 'п' => "p",
                'р' => "r", 'с' => "s", 'т' => "t", 'у' => "u",
                'ф' => "f", 'х' => "h", 'ц' => "c", 'ч' => "c",
                'ш' => "s", 'щ' => "s", 'ъ' => "ʺ", 'ы' => "y",
                'ь' => "ʹ", 'э' => "e", 'ю' => "u", 'я' => "a",
                // Letters of other Cyrillic alphabets.
                'ґ' or 'ѓ' => "g", 'ђ' => "đ", 'є' => "e", 'ѕ' => "z",
                'і' or 'ї' => "i", 'ј' => "j", 'ќ' => "k", 'љ' => "l",
                'њ' => "n", 'ћ' => "c", 'ў' => "u", 'џ' => "d",
                _ => ch.ToString(),
            });
        }
        return s.ToString();
    }

}
