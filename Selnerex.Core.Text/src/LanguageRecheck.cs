/*
 * Gates a second recognition pass over short dictation. ShortPhraseAgreement.Outcome labels
 * whether a draft matches the raw text word for word and whether cleaning changed raw, for plain
 * punctuated phrases of two to eight words. LanguageRecheck.Trigger decides when a Russian first
 * result should be decoded again. IsBetter accepts the second result only when it is wholly Latin,
 * long enough, higher in log-probability by the margin and keeps at least as many listed terms,
 * which TermCount counts.
 */
namespace Selnerex.Core.Text;

public static class ShortPhraseAgreement
{
    private static bool Plain(string text) =>
        Chars.Of(text).All(c => Chars.IsLetter(c) || Chars.In(c, " ,.!?"));

    public static string? Outcome(string draft, string raw, string cleaned)
    {
        var last = Chars.Last(raw);
        // Raw must be at most 100 characters, end in . ! or ?, and hold only letters, spaces and ,
        // . ! ?; otherwise null means no label applies.
        if (Chars.Count(raw) > 100 || last is null || !Chars.In(last, ".!?") || !Plain(raw)) return null;
        var rawWords = Chars.Split(Chars.Lower(raw), c => !Chars.IsLetter(c));
        var words = rawWords.Count;
        if (words < 2 || words > 8) return null;
        // An empty draft reports unavailable rather than different.
        if (draft.Length == 0) return "unavailable";
        if (Chars.Count(draft) > 100 || !Plain(draft) ||
            !Chars.Split(Chars.Lower(draft), c => !Chars.IsLetter(c)).Select(w => w.Normalize()).SequenceEqual(rawWords.Select(w => w.Normalize())))
            return "different";
        if (!string.Equals(raw.Normalize(), cleaned.Normalize(), StringComparison.Ordinal)) return "agree changed";
        return "agree unchanged";
    }
}

/// <summary>Sparse alternate Whisper recheck for short Russian draft text.</summary>
public static class LanguageRecheck
{
    public const int DeadlineMs = 600;

    public const int MinLeftMs = 100;

    public const int MinCyrillicWords = 3;

    public const double ForeignShare = 0.6;

    public const double MinWordRatio = 0.6;

    public const double LogprobMargin = 0.1;

    public static string? Trigger(
        string firstText,
        string? firstLanguage,
        IReadOnlyList<string> decodeLanguages,
        string? appleFinal)
    {
        if (decodeLanguages.Count < 2 || !decodeLanguages.Contains("ru") || !decodeLanguages.Contains("en") ||
            firstLanguage != "ru" || firstText.Length == 0)
            return null;
        var mixture = RussianShare.CountOf(firstText);
        // With 5 Cyrillic words, 1 Latin and a foreign share of 0.7, this returns transliterated.
        if (mixture.Cyrillic >= MinCyrillicWords && mixture.Cyrillic >= mixture.Latin && mixture.ForeignShare >= ForeignShare)
            return "transliterated";
        if (appleFinal is not null && IsEnglish(appleFinal)) return "apple-en";
        return null;
    }

    public static bool IsEnglish(string text)
    {
        var share = RussianShare.CountOf(text);
        return share.Latin >= 2 && share.Cyrillic == 0;
    }

    public static bool IsBetter(
        string secondText,
        string? secondLanguage,
        double? secondLogprob,
        string firstText,
        double? firstLogprob,
        IReadOnlyList<string> terms)
    {
        var heard = LocalText.Heard(secondText, LocalSpeechRoute.Whisper, secondLanguage);
        var second = RussianShare.CountOf(heard);
        if (heard.Length == 0 || second.Cyrillic != 0 || second.Latin <= 0) return false;
        var first = RussianShare.CountOf(firstText);
        var draftWords = first.Cyrillic + first.Latin;
        // A 5-word draft needs at least 3 Latin words in the second text, and a first score of
        // -0.8 needs a second score of at least -0.7; a missing score rejects.
        if (second.Latin < MinWordRatio * draftWords ||
            secondLogprob is not { } secondScore || firstLogprob is not { } firstScore ||
            secondScore < firstScore + LogprobMargin)
            return false;
        // The draft is compared after TermSpelling.Apply, and a tie favours the second text.
        var repaired = TermSpelling.Apply(firstText, terms, null, null, null, null, null, null);
        return TermCount(heard, terms) >= TermCount(repaired, terms);
    }

    public static int TermCount(string text, IReadOnlyList<string> terms)
    {
        // Space padding makes a term match only as whole words; a term repeated in another case is
        // lowercased by Words and counts once.
        var padded = " " + string.Join(" ", Words(text)) + " ";
        var seen = new HashSet<string>();
        var count = 0;
        foreach (var term in terms)
        {
            var spelled = string.Join(" ", Words(term));
            if (spelled.Length > 0 && seen.Add(spelled) && padded.Contains(" " + spelled + " ", StringComparison.Ordinal))
                count++;
        }
        return count;
    }

    private static List<string> Words(string text) =>
        Chars.Split(Chars.Lower(text), c => !Chars.IsLetter(c) && !Chars.IsNumber(c));
}
