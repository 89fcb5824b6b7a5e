namespace Selnerex.Core.Text;

/// <summary>
/// The talk counter's Foreign-words tally.
///
/// Words meaning nothing in Russian and nothing in English — names, brands, and the
/// like. A Russian word passes however it is declined or conjugated.
/// </summary>
public static class RussianShare
{
    public readonly record struct Count(int Cyrillic = 0, int Foreign = 0, int Latin = 0)
    {
        /// <summary>The ratio over the Cyrillic tally; zero for want of any word to be
        /// foreign to.</summary>
        public double ForeignShare => Cyrillic > 0 ? (double)Foreign / Cyrillic : 0;
    }

    public static Count CountOf(string text)
    {
        int cyr = 0, foreign = 0, lat = 0;
        // The text is lowercased before splitting, and hyphens stay inside the parts, so `кто-то`
        // is judged as one word.
        var parts = Chars.Split(Chars.Lower(text), c => !Chars.IsLetter(c) && c != "-" && !Chars.IsNumber(c));
        foreach (var w in parts)
        {
            // ё is folded to е so that either spelling looks up the same.
            var s = Chars.Scalars(w).Select(v => v == 'ё' ? 'е' : v).ToArray();
            var core = s.Where(v => v != '-').ToArray();
            // This skips parts made only of hyphens or with a hyphen at either end. A part mixing
            // scripts or holding digits lands in no tally.
            if (core.Length == 0 || s[0] == '-' || s[^1] == '-') continue;
            if (core.All(IsCyrillic))
            {
                cyr++;
                if (!IsRussian(s)) foreign++;
            }
            else if (core.All(v => v is >= 'a' and <= 'z')) lat++;
        }
        return new(cyr, foreign, lat);
    }

    internal static bool IsRussian(int[] word)
    {
        var s = Chars.FromScalars(word);
        if (FrequentWords.ContainsLowercase(s) || RussianWords.IsCommon(s)) return true;
        if (word.Contains('-'))
            return s.Split('-', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Chars.Scalars)
                    .All(p => IsRussian(p) || p.Length <= 2);
        // Only words of five or more scalars are judged by ending, so a three-letter `нет` never
        // passes on its `ет` alone.
        if (word.Length >= 5 && DerivedEndings.Any(e => HasSuffix(word, e))) return true;
        foreach (var e in CaseEndings)
            if (HasSuffix(word, e))
            {
                // The case ending is stripped and each stem ending is tried in its place:
                // `книгами` leaves `книг`, which is then tried as `книг`, `книга`, `книгя` and so
                // on.
                var stem = word[..^e.Length];
                if (stem.Length >= 3 && StemEndings.Any(x => RussianWords.IsCommon(Chars.FromScalars(stem) + x)))
                    return true;
            }
        return RussianWords.IsFirstName(s);
    }

    private static bool IsCyrillic(int v) => v is >= 'Ѐ' and <= 'ӿ';

    /// <summary>
    /// The word must be strictly longer than the suffix, so a stem is never empty.
    /// </summary>
    private static bool HasSuffix(int[] word, int[] suffix) =>
        word.Length > suffix.Length && word.AsSpan(word.Length - suffix.Length).SequenceEqual(suffix);

    // Verb, passive-participle, and adjective endings: a word inheriting one is derived from
    // a word that is common. A noun or a name takes none of these.
    private static readonly int[][] DerivedEndings =
        new[] { "ть", "ться", "тся", "чь", "сь", "ся", "ешь", "ишь", "ет", "ит", "ут", "ют", "ат",
                "ят", "ете", "ите", "ем", "им", "ал", "ала", "ало", "али", "ил", "ила", "ило", "или",
                "ел", "ела", "ело", "ели", "ый", "ий", "ой", "ая", "яя", "ое", "ее", "ые", "ие", "ого",
                "его", "ому", "ему", "ым", "ыми", "ими", "ую", "юю", "ых", "их", "ай", "яй", "ей", "уй",
                "вший", "ющий", "ящий", "емый", "имый", "нный" }
            .Select(Chars.Scalars).ToArray();

    // Case endings; a stem left by one is tried with each of `StemEndings`.
    private static readonly int[][] CaseEndings =
        new[] { "ами", "ями", "ом", "ем", "ой", "ей", "ою", "ею", "ов", "ев", "ам", "ям", "ах",
                "ях", "а", "я", "у", "ю", "е", "ы", "и" }
            .Select(Chars.Scalars).ToArray();

    private static readonly string[] StemEndings = { "", "а", "я", "й", "ь", "о", "е", "и" };
}
