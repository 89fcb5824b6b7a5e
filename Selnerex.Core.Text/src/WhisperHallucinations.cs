/*
 * Cleans speech-recognition output in a fixed order inside Clean. The text is split into sentences
 * that keep their trailing whitespace. Credit fragments are then cut out of sentences, bracketed
 * or bare sound remarks are dropped as whole sentences, and stock phrases or credit lines are
 * stripped from the leading and trailing runs of sentences. The surviving sentences are rejoined,
 * and the result loses inline tags, parenthesised sound remarks and music-note symbols, has
 * repeated words collapsed by WithoutLoops, has stretched letter groups shortened and gets its
 * spacing before punctuation tidied. Most regex passes sit behind a cheap substring or character
 * precheck, so a step runs only when its trigger characters occur.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Selnerex.Core.Text;

/// <summary>
/// Общий постпроцессинг текста транскрайбера.
///
/// Делает три вещи:
/// <list type="bullet">
/// <item><description>выбрасывает в начале и в конце предложения, которые модель сочинила на тишине — готовые фразы
/// прощания, благодарности и подписи титров;</description></item>
/// <item><description>сворачивает зацикленные повторы слов и растянутые буквы;</description></item>
/// <item><description>режет ремарки по звуку (<c>[музыка]</c>, <c>(inaudible)</c>) и ноты, убирает лишние пробелы.</description></item>
/// </list>
/// </summary>
public static class WhisperHallucinations
{
    /// <summary>
    /// Подписи титров и их авторов на разных языках. <c>\s</c> и <c>\b</c> перед компиляцией
    /// заменяются явными классами.
    /// </summary>
    internal const string CreditsPattern =
        @"amara\.org" +
        @"|ivanrolbek" +
        @"|субтитры\s+(?:сделал|делал|создавал|подогнал|подготовил)" +
        @"|редактор\s+субтитров" +
        @"|субтитри\s+(?:зроблено|створено)" +
        @"|untertitel(?:ung)?\s+(?:der|im auftrag|von)\b" +
        @"|sous-titr(?:es|age)\s+(?:réalisés|par|st)" +
        @"|subt[íi]tulos\s+(?:realizados|por|hechos)" +
        @"|legendas\s+pela\s+comunidade" +
        @"|castingwords" +
        @"|subtitles?\s+(?:by|created by|made by)";

    /// <summary>
    /// Anchored at both ends, so it matches only a string holding one sound word with nothing but
    /// non-word characters around it.
    /// </summary>
    internal const string SoundWordPattern =
        @"^\W*(?:music|موسیقی|музыка|applause|аплодисменты|silence|тишина)\W*$";

    /// <summary>
    /// The three credit words that WithoutTokenCredits anchors on; of these, amara.org alone is
    /// weak and is cut only when a community word frames it.
    /// </summary>
    internal const string CreditTokenPattern = @"amara\.org|ivanrolbek|castingwords";

    /// <summary>
    /// Upper bound on lettered words from the credit label through the token word in
    /// WithoutTokenCredits; a longer span is kept as ordinary speech.
    /// </summary>
    internal const int MaxTokenCreditWords = 8;
    /// <summary>
    /// A sentence with more lettered words than this is never a credit line in IsCreditLine.
    /// </summary>
    internal const int MaxCreditLineWords = 5;

    /// <summary>
    /// CultureInvariant keeps case-insensitive matching independent of the current thread culture.
    /// </summary>
    const RegexOptions InsensitiveOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Пробел и конец текста заданы явно, без \s и $.
    const string IcuSpace = @"[\t\n\f\r\p{Z}]";
    /// <summary>
    /// Complement of IcuSpace: any single UTF-16 unit that is not one of those spaces.
    /// </summary>
    const string IcuNonSpace = @"[^\t\n\f\r\p{Z}]";
    /// <summary>
    /// Matches at the very end or just before one final line terminator (CRLF, LF, VT, FF, CR, NEL,
    /// LS or PS), whereas .NET's $ without Multiline accepts only a final \n.
    /// </summary>
    const string IcuEnd = @"(?:\z|(?=(?:\r\n|[\n\x0B\f\r\x85\u2028\u2029])\z))";

    /// <summary>
    /// Matches exactly one code point outside the set: a non-surrogate UTF-16 unit or a full
    /// surrogate pair. A quantifier such as {0,40} therefore counts code points, and an unpaired
    /// surrogate never matches.
    /// </summary>
    static string CodePointNot(string set) => @"(?:[^" + set + @"\uD800-\uDFFF]|[\uD800-\uDBFF][\uDC00-\uDFFF])";

    /// <summary>
    /// Body is the sentence without its trailing whitespace and Gap is that whitespace;
    /// concatenating Body and Gap over all sentences gives back the split text.
    /// </summary>
    readonly record struct Sentence(string Body, string Gap);

    // Дешёвые подстрочные проверки перед регулярками.
    static readonly string[] CreditHints = ["amara", "rolbek", "субтитр", "untertitel", "sous-titr", "subt", "legendas", "castingwords"];
    /// <summary>
    /// Lowercase stems tested by ordinal Contains on lowered text, so inflected forms such as
    /// "музыки" also trip the check before the exact sound-word tests run.
    /// </summary>
    static readonly string[] SoundHints = ["music", "موسیقی", "музык", "applause", "аплодисмент", "silence", "тишин"];

    // Готовые фразы, которые модель выдаёт на тишине; сравниваются после Norm.
    internal static readonly HashSet<string> StockLines = new(StringComparer.Ordinal)
    {
        // en
        "thanks for watching", "thank you for watching", "thank you so much for watching",
        "please subscribe", "like and subscribe", "subscribe to my channel",
        // ru / uk
        "продолжение следует", "спасибо за просмотр", "подписывайтесь на канал",
        "ставьте лайки и подписывайтесь на канал",
        "дякую за перегляд", "дякуємо за перегляд", "продовження буде", "підписуйтесь на канал",
        // de
        "vielen dank fürs zuschauen", "danke fürs zuschauen",
        // es
        "gracias por ver", "gracias por ver el video", "gracias por ver el vídeo", "suscríbete al canal",
        // fr
        "merci d avoir regardé", "merci d avoir regardé cette vidéo", "abonnez vous",
        // pt
        "obrigado por assistir", "obrigada por assistir", "inscreva se no canal",
        // ja
        "ご視聴ありがとうございました",
    };

    /// <summary>
    /// Only the untertitel alternative uses \b, and only after the word, so the replacement is a
    /// lookahead that forbids a following letter, mark, digit or connector: "untertitel von"
    /// matches at the end of a phrase, but "untertitel vonx" does not.
    /// </summary>
    static readonly Regex Credits = new(
        CreditsPattern.Replace(@"\s", IcuSpace).Replace(@"\b", @"(?![\p{L}\p{M}\p{Nd}\p{Pc}])"),
        InsensitiveOptions);
    /// <summary>
    /// Case-insensitive matches of the three tokens, used as anchors in WithoutTokenCredits.
    /// </summary>
    static readonly Regex CreditToken = new(CreditTokenPattern, InsensitiveOptions);

    /// <summary>
    /// Matches a whole string that is one bracketed remark of up to 40 code points, optionally
    /// followed by spaces and a final line break, such as "[Музыка]" or "(inaudible)". The content
    /// is not restricted to sound words.
    /// </summary>
    static readonly Regex SoundTag = new(
        "^" + IcuSpace + "*[\\[(（【]" + CodePointNot("\\])）】") + "{0,40}[\\])）】]" + IcuSpace + "*" + IcuEnd);

    /// <summary>
    /// Any square or lenticular bracket pair holding 1 to 40 code points, whatever the content;
    /// parentheses are left to SoundTagInline, so ordinary parenthetical remarks survive.
    /// </summary>
    static readonly Regex InlineTag = new("[\\[【]" + CodePointNot("\\]】") + "{1,40}[\\]】]");

    // Ремарка о звуке в круглых скобках посреди текста.
    static readonly Regex SoundTagInline = new(
        @"[(（]" + IcuSpace + @"*(?:music|موسیقی|музыка|applause|аплодисменты|silence|тишина" +
        @"|laughter|laughs|смех|смеется|смеётся|noise|шум|inaudible|неразборчиво)" + IcuSpace + @"*[)）]",
        InsensitiveOptions);

    /// <summary>
    /// Only spaces and tabs collapse; line breaks inside the text are left as they are.
    /// </summary>
    static readonly Regex Spaces = new("[ \\t]{2,}");

    /// <summary>
    /// Removes spaces or tabs between a non-space and a mark that is itself followed by whitespace
    /// or the end: "yes ." becomes "yes.", while "at .5" is kept because a digit follows the dot.
    /// </summary>
    static readonly Regex SpaceBeforeMark = new(
        "(?<=[^\\t\\n\\f\\r\\p{Z}])[ \\t]+" +
        "(?=[,.;:!?…](?:[\\t\\n\\f\\r\\p{Z}]|" + IcuEnd + "))");

    // Для французской типографики пробел перед ; : ! ? остаётся.
    static readonly Regex SpaceBeforeLowMark = new(
        "(?<=[^\\t\\n\\f\\r\\p{Z}])[ \\t]+" +
        "(?=[,.…](?:[\\t\\n\\f\\r\\p{Z}]|" + IcuEnd + "))");

    /// <summary>
    /// Code points compared with Rune values, so symbols outside the BMP are caught as well as BMP
    /// ones.
    /// </summary>
    static readonly HashSet<int> MusicNotes = [9834, 9835, 9836, 9833, 127925, 127926];

    /// <summary>
    /// Stems that, found in a word near an amara.org token, make it count as a community credit.
    /// </summary>
    static readonly string[] CommunityStems =
        ["communit", "сообществ", "comunidad", "communaut", "comunit", "gemeenschap", "społeczn", "спільнот"];

    /// <summary>
    /// Stems required between the label word and an amara.org token when the credit regex hit does
    /// not precede the token.
    /// </summary>
    static readonly string[] SubtitleStems = ["субтитр", "subt", "untertitel", "sous-titr", "legendas"];
    /// <summary>
    /// Lowercase letter-only forms; a capitalized word after a credit phrase that is one of these
    /// makes IsCreditLine reject the line, so "Subtitles by Monday" is kept.
    /// </summary>
    static readonly HashSet<string> TimeWords =
    [
        "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday",
        "january", "february", "march", "april", "may", "june", "july", "august",
        "september", "october", "november", "december",
        "today", "tomorrow", "tonight", "noon", "midnight", "eod", "eow", "cob", "asap",
    ];

    /// <summary>
    /// Compared exactly with the lowercased core of a short sentence in IsSoundWord.
    /// </summary>
    static readonly string[] SoundWords = ["music", "موسیقی", "музыка", "applause", "аплодисменты", "silence", "тишина"];
    /// <summary>
    /// Only single digits in Russian and English; a repeated word outside this set and not made of
    /// decimal digits can be collapsed as a loop.
    /// </summary>
    static readonly HashSet<string> NumberWords =
        ["ноль", "нуль", "один", "одна", "одно", "два", "две", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
         "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];

    /// <summary>
    /// Чистит текст транскрайбера; пустая строка, если в нём не осталось букв и цифр.
    /// </summary>
    public static string Clean(string text, bool frenchSpacing = false)
    {
        // Exits before any splitting; input made only of whitespace, punctuation or combining
        // marks yields "".
        if (!HasLetters(text))
        {
            return "";
        }
        // CRLF is folded only when a CR is present, so no CR is left at the end of a sentence body
        // in front of its LF break.
        var sentences = SentencesOf(text.Contains('\r') ? CrlfToLf(text) : text);
        // This lowered copy is used only for the cheap hint lookups.
        var lower = Chars.Lower(text);
        // The regex runs only after a hint substring is found; mayCredit also decides whether
        // IsCreditLine is consulted when trimming the edges.
        var mayCredit = ContainsAny(lower, CreditHints) && Credits.IsMatch(text);
        if (mayCredit)
        {
            // Credit fragments are cut from every sentence, not only edge ones; a sentence whose
            // body becomes empty is dropped together with its gap.
            sentences = sentences.Select(WithoutTokenCredit).Where(s => s.HasValue).Select(s => s!.Value).ToList();
        }
        // Sound-tag sentences are removed wherever they stand; the precheck skips the scan when no
        // opening bracket or sound stem occurs.
        if (text.IndexOfAny(['[', '(', '（', '【']) >= 0 || ContainsAny(lower, SoundHints))
        {
            sentences.RemoveAll(s => IsSoundTag(s.Body));
        }
        // Stock phrases and credit lines count only in the leading and trailing runs. In "Спасибо
        // за просмотр. Итак, начнём. Спасибо за просмотр." the two outer sentences go and the
        // middle one stays, and so would a stock phrase placed between ordinary sentences.
        bool Invented(Sentence s) => StockLines.Contains(Norm(s.Body)) || (mayCredit && IsCreditLine(s.Body));
        while (sentences.Count > 0 && Invented(sentences[0]))
        {
            sentences.RemoveAt(0);
        }
        while (sentences.Count > 0 && Invented(sentences[sentences.Count - 1]))
        {
            sentences.RemoveAt(sentences.Count - 1);
        }
        // Each surviving body keeps its own gap, so line breaks and spacing between sentences are
        // preserved.
        var result = string.Concat(sentences.Select(s => s.Body + s.Gap));
        if (result.IndexOfAny(['[', '【']) >= 0)
        {
            // Tags become a space rather than nothing so the words around them do not fuse; the
            // doubled spaces are collapsed later.
            result = InlineTag.Replace(result, " ");
        }
        if (result.IndexOfAny(['(', '（']) >= 0)
        {
            result = SoundTagInline.Replace(result, " ");
        }
        // The rune scan avoids rebuilding the string when no note is present.
        if (result.EnumerateRunes().Any(r => MusicNotes.Contains(r.Value)))
        {
            result = Chars.FromScalars(Chars.Scalars(result).Where(v => !MusicNotes.Contains(v)));
        }
        // Loops are collapsed before letter runs and spacing are handled; once any loop collapses,
        // the words come back joined by single spaces.
        result = WithoutLoops(result);
        if (HasLetterRun(result))
        {
            result = ReplaceLetterRuns(result);
        }
        if (HasSpaceRun(result))
        {
            result = Spaces.Replace(result, " ");
        }
        if (HasSpaceBeforeMark(result))
        {
            // With frenchSpacing, only spaces before a comma, full stop or ellipsis are removed.
            result = (frenchSpacing ? SpaceBeforeLowMark : SpaceBeforeMark).Replace(result, "");
        }
        result = result.Trim();
        // Cleanup can leave nothing but punctuation, which is returned as "".
        return HasLetters(result) ? result : "";
    }

    /// <summary>
    /// CRLF сводится к LF, кроме случая, когда за ним стоит комбинируемый знак.
    /// </summary>
    static string CrlfToLf(string text)
    {
        var output = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
            {
                int following = 0;
                // A following surrogate pair is combined into one code point, so marks outside the
                // BMP are recognised; a lone high surrogate at the very end is taken as a plain
                // unit.
                if (i + 2 < text.Length && char.IsHighSurrogate(text[i + 2]) && i + 3 < text.Length)
                {
                    following = char.ConvertToUtf32(text[i + 2], text[i + 3]);
                }
                else if (i + 2 < text.Length)
                {
                    following = text[i + 2];
                }
                // At the end of the text, or before a non-mark, CRLF becomes LF and the loop steps
                // over the LF; before a mark, CR and LF are both copied as they are.
                if (i + 2 >= text.Length || !Chars.IsMarkScalar(following))
                {
                    output.Append('\n');
                    i++;
                    continue;
                }
            }
            output.Append(text[i]);
        }
        return output.ToString();
    }

    /// <summary>
    /// Ordinal and case-sensitive, so callers pass lowered text and lowercase needles.
    /// </summary>
    static bool ContainsAny(string text, string[] needles) => needles.Any(n => text.Contains(n, StringComparison.Ordinal));

    /// <summary>
    /// Precheck for Spaces: true on any tab or on two spaces in a row.
    /// </summary>
    static bool HasSpaceRun(string s)
    {
        var previousWasSpace = false;
        foreach (var c in s)
        {
            if (c == '\t' || (previousWasSpace && c == ' '))
            {
                return true;
            }
            previousWasSpace = c == ' ';
        }
        return false;
    }

    /// <summary>
    /// Looser precheck than the regexes: a space or tab directly before any of the marks; the
    /// regexes also check what surrounds them.
    /// </summary>
    static bool HasSpaceBeforeMark(string s)
    {
        var previousWasSpace = false;
        foreach (var c in s)
        {
            if (previousWasSpace && ",.;:!?…".Contains(c))
            {
                return true;
            }
            previousWasSpace = c == '\t' || c == ' ';
        }
        return false;
    }

    /// <summary>
    /// For each unit length n from 1 to 4, run counts consecutive positions whose scalar equals the
    /// one n places back. A run of 7n means the same n-scalar unit occurs eight times in a row:
    /// "аааааааа" with n = 1 reaches run 7 at its eighth letter. Strings shorter than 8n scalars
    /// skip that n.
    /// </summary>
    static bool HasLetterRun(string s)
    {
        var scalars = Chars.Scalars(s);
        for (var n = 1; n <= 4; n++)
        {
            if (scalars.Length < n * 8)
            {
                continue;
            }
            var run = 0;
            for (var i = n; i < scalars.Length; i++)
            {
                // A non-alphabetic scalar or a mismatch resets the run to zero.
                run = scalars[i] == scalars[i - n] && Chars.IsAlphabetic(scalars[i]) ? run + 1 : 0;
                if (run >= n * 7)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True for the five Unicode letter categories only, so digits and marks never start or extend
    /// a stretched group.
    /// </summary>
    static bool IsLetterCategory(int v) =>
        Chars.Category(v) is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or
            UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter;

    // Группа из одной-четырёх букв, повторённая восемь и более раз подряд, оставляется трижды.
    static string ReplaceLetterRuns(string s)
    {
        var scalars = Chars.Scalars(s);
        var output = new List<int>(scalars.Length);
        var i = 0;
        while (i < scalars.Length)
        {
            var replaced = false;
            // Shorter units are tried first. "hahahahahahahahaha", nine "ha", finds no repeat at n
            // = 1 and collapses to "hahaha" at n = 2.
            for (var n = 1; n <= 4 && i + n <= scalars.Length; n++)
            {
                // Each pass checks only the newest scalar of the unit, because the shorter passes
                // checked the earlier ones; breaking here means a longer unit would contain a
                // non-letter.
                if (!IsLetterCategory(scalars[i + n - 1]))
                {
                    break;
                }
                var repeats = 0;
                // repeats counts copies after the first, comparing copy repeats + 1 with the first
                // copy while a whole copy still fits.
                while (i + n * (repeats + 2) <= scalars.Length && Same(scalars, i, i + n * (repeats + 1), n))
                {
                    repeats++;
                }
                // Seven extra copies means eight in total; the group is written three times and
                // all its copies are skipped, so "nooooooooo" becomes "nooo".
                if (repeats >= 7)
                {
                    for (var copy = 0; copy < 3; copy++)
                    {
                        for (var k = 0; k < n; k++)
                        {
                            output.Add(scalars[i + k]);
                        }
                    }
                    i += n * (repeats + 1);
                    replaced = true;
                    break;
                }
            }
            // No stretched group starts here, so one scalar is copied and the scan moves on.
            if (!replaced)
            {
                output.Add(scalars[i]);
                i++;
            }
        }
        return Chars.FromScalars(output);
    }

    /// <summary>
    /// Compares length scalars starting at two offsets; the caller guarantees that both spans fit.
    /// </summary>
    static bool Same(int[] scalars, int x, int y, int length)
    {
        for (var k = 0; k < length; k++)
        {
            if (scalars[x + k] != scalars[y + k])
            {
                return false;
            }
        }
        return true;
    }

    // Строчные буквы и цифры, между словами ровно один пробел.
    internal static string Norm(string s)
    {
        var output = new StringBuilder();
        var gap = false;
        // Non-word scalars only raise the gap flag, and a space is written before the next word
        // scalar only once output is non-empty, so leading and trailing punctuation vanish: "Merci
        // d'avoir regardé !" gives "merci d avoir regardé", a StockLines entry.
        foreach (var rune in Chars.Lower(s).EnumerateRunes())
        {
            if (IsWordScalar(rune.Value))
            {
                if (gap && output.Length > 0)
                {
                    output.Append(' ');
                }
                gap = false;
                output.Append(rune.ToString());
            }
            else
            {
                gap = true;
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// ASCII letters and digits, the whole Cyrillic block 0400–04FF and, beyond these, any letter,
    /// mark or number, using the UnicodeCategory order in which these categories come up to
    /// OtherNumber.
    /// </summary>
    static bool IsWordScalar(int v)
    {
        if (v < 128)
        {
            return v is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';
        }
        if (v is >= 0x0400 and <= 0x04FF)
        {
            return true;
        }
        return Chars.Category(v) <= UnicodeCategory.OtherNumber;
    }

    /// <summary>
    /// True as soon as one scalar passes IsLetterOrDigit; an empty string gives false.
    /// </summary>
    static bool HasLetters(string s)
    {
        foreach (var rune in s.EnumerateRunes())
        {
            if (IsLetterOrDigit(rune.Value))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Word scalars without combining marks: from 0x0500 up, marks are found through
    /// Chars.IsMarkScalar; below it, only the block 0300–036F is excluded.
    /// </summary>
    static bool IsLetterOrDigit(int v) =>
        v >= 0x0500
            ? IsWordScalar(v) && !Chars.IsMarkScalar(v)
            : IsWordScalar(v) && v is < 0x0300 or > 0x036F;

    /// <summary>
    /// Trims only tabs and space separators, so line breaks at either end stay.
    /// </summary>
    static string TrimWhitespaces(string s)
    {
        static bool W(char c) => c == '\t' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
        var start = 0;
        var end = s.Length;
        while (start < end && W(s[start]))
        {
            start++;
        }
        while (end > start && W(s[end - 1]))
        {
            end--;
        }
        return s[start..end];
    }

    static bool IsSoundTag(string s)
    {
        var trimmed = TrimWhitespaces(s);
        // The first character is tested before the regex runs.
        if (trimmed.Length > 0 && "[(（【".Contains(trimmed[0]) && SoundTag.IsMatch(trimmed))
        {
            return true;
        }
        // A sentence of at most 24, as counted by Chars.Count, that is a single sound word also
        // counts, such as "♪ Music ♪" or "Тишина.".
        return Chars.Count(trimmed) <= 24 && IsSoundWord(trimmed);
    }

    /// <summary>
    /// Letters, marks, decimal digits, letter numbers, connector punctuation and the two scalars
    /// 8204 and 8205 count as word characters here.
    /// </summary>
    static bool IsIcuWord(int v) =>
        Chars.IsAlphabetic(v) || Chars.IsMarkScalar(v) ||
        Chars.Category(v) is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or
            UnicodeCategory.ConnectorPunctuation || v is 8204 or 8205;

    static bool IsSoundWord(string body)
    {
        var scalars = Chars.Scalars(body);
        var first = 0;
        while (first < scalars.Length && !IsIcuWord(scalars[first]))
        {
            first++;
        }
        var last = scalars.Length;
        while (last > first && !IsIcuWord(scalars[last - 1]))
        {
            last--;
        }
        // A string without word characters is not a sound word.
        if (first >= last)
        {
            return false;
        }
        // The core between the first and last word characters is lowercased invariantly, with long
        // s folded to s, and must equal a SoundWords entry exactly, so "music!" passes and
        // "musical" does not.
        var core = Chars.FromScalars(scalars[first..last]).ToLowerInvariant().Replace('ſ', 's');
        return ((ReadOnlySpan<string>)SoundWords).Contains(core);
    }

    // Предложение кончается на пробеле после ! . ? … или на переводе строки.
    static List<Sentence> SentencesOf(string text)
    {
        var sentences = new List<Sentence>();
        var start = 0;
        int? breakStart = null;
        var terminalRun = false;
        var i = 0;
        while (i < text.Length)
        {
            var rune = Rune.GetRuneAt(text, i);
            var cp = rune.Value;
            // A break starts at the first whitespace after a terminal mark, or at an LF, and then
            // takes in all whitespace up to the next non-whitespace rune, which closes the
            // previous sentence.
            if (Chars.IsWhiteSpaceScalar(cp))
            {
                if (breakStart is null && (terminalRun || cp == 0x0A))
                {
                    breakStart = i;
                }
            }
            else
            {
                if (breakStart is { } bs)
                {
                    sentences.Add(new Sentence(text[start..bs], text[bs..i]));
                    start = i;
                    breakStart = null;
                }
                // Only the last non-whitespace rune matters: "Hi. Bye" splits into ("Hi.", " ")
                // and ("Bye", ""), while "3.5 kg" does not split because the dot is not directly
                // followed by whitespace.
                terminalRun = cp is '!' or '.' or '?' or '…';
            }
            i += rune.Utf16SequenceLength;
        }
        // Whitespace left after a final break becomes the last sentence's gap; otherwise the body
        // runs to the end with an empty gap.
        var end = breakStart ?? text.Length;
        if (start < text.Length)
        {
            sentences.Add(new Sentence(text[start..end], text[end..]));
        }
        return sentences;
    }

    /// <summary>
    /// The first letter or digit decides; a string with none gives false.
    /// </summary>
    static bool StartsUppercase(string s)
    {
        foreach (var rune in s.EnumerateRunes())
        {
            if (IsLetterOrDigit(rune.Value))
            {
                return Chars.IsUppercaseScalar(rune.Value);
            }
        }
        return false;
    }

    /// <summary>
    /// Lowers the string first, so stems must be lowercase.
    /// </summary>
    static bool HasStem(string s, string[] stems) => ContainsAny(Chars.Lower(s), stems);

    /// <summary>
    /// Chars.Bounds supplies segment boundaries; a word is a maximal run of non-whitespace
    /// segments, returned as UTF-16 start and length within s.
    /// </summary>
    static List<(int Start, int Length)> WordRanges(string s)
    {
        var boundaries = Chars.Bounds(s);
        List<(int Start, int Length)> words = [];
        int? wordStart = null;
        for (var i = 0; i + 1 < boundaries.Length; i++)
        {
            if (Chars.IsWhitespace(s[boundaries[i]..boundaries[i + 1]]))
            {
                if (wordStart is { } ws)
                {
                    words.Add((ws, boundaries[i] - ws));
                    wordStart = null;
                }
            }
            else
            {
                wordStart ??= boundaries[i];
            }
        }
        if (wordStart is { } w)
        {
            words.Add((w, s.Length - w));
        }
        return words;
    }

    static bool InRange(int location, (int Start, int Length) range) =>
        location >= range.Start && location - range.Start < range.Length;

    /// <summary>
    /// Returning null tells Clean to drop the sentence.
    /// </summary>
    static Sentence? WithoutTokenCredit(Sentence s)
    {
        var body = WithoutTokenCredits(s.Body);
        return body.Length > 0 ? new Sentence(body, s.Gap) : null;
    }

    static string WithoutTokenCredits(string body)
    {
        // Each pass pairs the next token and the next credit-regex hit at or after cursor, finds
        // the word holding the token and asks StartOfCredit where the credit begins. An accepted
        // credit runs from that start through the token and one following community word, and kept
        // collects the text between credits. For "Hello Subtitles by the Amara.org community!"
        // only "Hello " is kept, and the result is "Hello!".
        var length = body.Length;
        var words = WordRanges(body);
        var tokens = CreditToken.Matches(body).Select(m => (Start: m.Index, Length: m.Length)).ToList();
        var hits = Credits.Matches(body).Select(m => (Start: m.Index, Length: m.Length)).ToList();
        List<(int Start, int Length)> kept = [];
        var segmentStart = 0;
        var cursor = 0;
        var wi = 0;
        string Word(int i) => body[words[i].Start..(words[i].Start + words[i].Length)];
        var ti = 0;
        var hi = 0;
        while (true)
        {
            while (ti < tokens.Count && tokens[ti].Start < cursor)
            {
                ti++;
            }
            while (hi < hits.Count && hits[hi].Start < cursor)
            {
                hi++;
            }
            // A token and a hit are both needed; since the regex also matches each token, a token
            // is often its own hit.
            if (ti >= tokens.Count || hi >= hits.Count)
            {
                break;
            }
            var token = tokens[ti];
            var hit = hits[hi];
            var ti2 = -1;
            for (var i = wi; i < words.Count; i++)
            {
                if (InRange(token.Start, words[i]))
                {
                    ti2 = i;
                    break;
                }
            }
            if (ti2 < 0)
            {
                break;
            }
            // amara.org is weak: it needs a community word framing it, and a subtitle stem before
            // it when no label phrase precedes.
            var strong = Chars.Lower(body[token.Start..(token.Start + token.Length)]) != "amara.org";
            var end = ti2;
            int? next2 = null;
            int? StartOfCredit()
            {
                // The next lettered word after the credit must start with a capital, otherwise the
                // token is read as part of running speech.
                if (next2 is { } n && !StartsUppercase(Word(n)))
                {
                    return null;
                }
                int label;
                var labelStart = hit.Start;
                if (hit.Start < token.Start)
                {
                    // When the hit precedes the token, letters between cursor and the hit are
                    // allowed only if the hit starts with a capital; the label is then the word
                    // containing the hit.
                    if (HasLetters(body[cursor..hit.Start]) && !StartsUppercase(body[hit.Start..(hit.Start + hit.Length)]))
                    {
                        return null;
                    }
                    label = wi;
                    for (var i = wi; i < words.Count; i++)
                    {
                        if (InRange(hit.Start, words[i]))
                        {
                            label = i;
                            break;
                        }
                    }
                }
                else
                {
                    label = wi;
                    // Otherwise the label is the nearest capitalized word among up to three words
                    // before the token word; the search stops above word wi, which is the
                    // fallback.
                    for (var i = Math.Max(wi + 1, ti2) - 1; i >= Math.Max(wi + 1, ti2 - 3); i--)
                    {
                        if (StartsUppercase(Word(i)))
                        {
                            label = i;
                            break;
                        }
                    }
                    labelStart = words[label].Start;
                }
                if (!strong)
                {
                    var framed = false;
                    // For a weak token a community word must lie between the later of the label
                    // and two words before the token, and the end of the credit.
                    for (var i = Math.Max(label, ti2 - 2); i <= end; i++)
                    {
                        if (HasStem(Word(i), CommunityStems))
                        {
                            framed = true;
                            break;
                        }
                    }
                    if (!framed || (hit.Start >= token.Start && !HasStem(body[labelStart..token.Start], SubtitleStems)))
                    {
                        return null;
                    }
                }
                var chunk = body[labelStart..(token.Start + token.Length)];
                var lettered = 0;
                for (var i = label; i <= end; i++)
                {
                    if (HasLetters(Word(i)))
                    {
                        lettered++;
                    }
                }
                // A comma, semicolon or colon between label and token, or more than
                // MaxTokenCreditWords lettered words, marks ordinary text.
                if (chunk.IndexOfAny([',', ';', ':']) >= 0 || lettered > MaxTokenCreditWords)
                {
                    return null;
                }
                return labelStart;
            }
            // One following community word joins the credit, as in "Amara.org community".
            if (end + 1 < words.Count && HasStem(Word(end + 1), CommunityStems))
            {
                end++;
            }
            next2 = null;
            for (var i = end + 1; i < words.Count; i++)
            {
                if (HasLetters(Word(i)))
                {
                    next2 = i;
                    break;
                }
            }
            if (StartOfCredit() is { } start)
            {
                // The kept segment ends where the credit begins; scanning resumes at the next
                // lettered word, so words without letters right after the credit are cut with it.
                kept.Add((segmentStart, start - segmentStart));
                wi = next2 ?? words.Count;
                segmentStart = next2 is { } n ? words[n].Start : length;
                cursor = segmentStart;
            }
            else
            {
                // On rejection, the scan moves past the token word, and a joined community word,
                // to look for the next token.
                wi = end + 1;
                cursor = wi < words.Count ? words[wi].Start : length;
            }
        }
        // Nothing was cut, so the body is returned unchanged.
        if (kept.Count == 0)
        {
            return body;
        }
        kept.Add((segmentStart, length - segmentStart));
        var output = new StringBuilder();
        for (var i = 0; i < kept.Count; i++)
        {
            var part = body[kept[i].Start..(kept[i].Start + kept[i].Length)];
            // Every kept part but the last loses trailing whitespace and connecting punctuation
            // such as a comma, dash, opening quote or bracket left dangling before the cut; parts
            // without letters are dropped and the rest are joined by single spaces.
            if (i < kept.Count - 1)
            {
                while (part.Length > 0)
                {
                    var last = char.IsLowSurrogate(part[part.Length - 1]) && part.Length > 1
                        ? char.ConvertToUtf32(part[part.Length - 2], part[part.Length - 1])
                        : part[part.Length - 1];
                    // The cast to char is taken only for BMP values.
                    if (Chars.IsWhiteSpaceScalar(last) || (last <= 0xFFFF && ",;:-–—«\"“(".Contains((char)last)))
                    {
                        part = Chars.DropLast(part, 1);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            if (HasLetters(part))
            {
                if (output.Length > 0)
                {
                    output.Append(' ');
                }
                output.Append(part);
            }
        }
        var result = output.ToString();
        var tail = kept[kept.Count - 1];
        if (!HasLetters(body[tail.Start..(tail.Start + tail.Length)]))
        {
            // Конечные знаки срезанного хвоста возвращаются к тексту.
            if (Chars.Last(result) is { } boundary && !Chars.In(boundary, ".!?…"))
            {
                result += string.Concat(Enumerable.Reverse(Chars.Of(body)).TakeWhile(c => Chars.In(c, ".!?…")).Reverse());
            }
        }
        return result;
    }

    static bool IsCreditLine(string body)
    {
        // A question is never a credit line.
        if (body.Contains('?'))
        {
            return false;
        }
        if (Chars.SplitWhitespace(body).Count(HasLetters) > MaxCreditLineWords)
        {
            return false;
        }
        var credit = Credits.Match(body);
        if (!credit.Success)
        {
            return false;
        }
        // The credit phrase must open the sentence; only non-letters may come before it.
        if (HasLetters(body[..credit.Index]))
        {
            return false;
        }
        var fragment = body[(credit.Index + credit.Length)..];
        var words = Chars.SplitWhitespace(fragment);
        var capitalized = 0;
        var namedProper = false;
        // Every lettered word after the phrase must be capitalized and not a time word. The line
        // qualifies with a quoted word, an initial or at least two capitalized words: "Subtitles
        // by X.Y" and "Subtitles by Studio Team" qualify, "Subtitles by Studio" does not, and a
        // bare phrase with nothing after it gives false.
        foreach (var word in words)
        {
            if (!HasLetters(word))
            {
                continue;
            }
            if (!StartsUppercase(word))
            {
                return false;
            }
            var letters = Chars.FromScalars(Chars.Scalars(word).Where(Chars.IsAlphabetic));
            if (TimeWords.Contains(Chars.Lower(letters)))
            {
                return false;
            }
            capitalized++;
            if (word.Length > 0 && "«\"“„'‘".Contains(word[0]))
            {
                namedProper = true;
            }
            if (HasInitial(word))
            {
                namedProper = true;
            }
        }
        return namedProper || capitalized >= 2;
    }

    /// <summary>
    /// True when a period sits between two uppercase scalars inside the word, as in "X.Y"; words
    /// shorter than three scalars never qualify.
    /// </summary>
    static bool HasInitial(string word)
    {
        var scalars = Chars.Scalars(word);
        if (scalars.Length < 3)
        {
            return false;
        }
        for (var i = 1; i < scalars.Length - 1; i++)
        {
            if (scalars[i] == '.' && Chars.IsUppercaseScalar(scalars[i - 1]) && Chars.IsUppercaseScalar(scalars[i + 1]))
            {
                return true;
            }
        }
        return false;
    }

    // FNV-1a по буквам и цифрам слова; 0 — слово без них.
    static ulong LoopKey(string chunk)
    {
        // Standard 64-bit FNV-1a offset basis and prime.
        const ulong offsetBasis = 14695981039346656037L;
        const ulong prime = 1099511628211L;
        var key = offsetBasis;
        var hasAny = false;
        foreach (var rune in chunk.EnumerateRunes())
        {
            var scalar = rune.Value;
            if (!IsLetterOrDigit(scalar))
            {
                continue;
            }
            // Латиница и кириллица в нижний регистр, Ё в ё.
            if (scalar is >= 0x0410 and <= 0x042F or >= 'A' and <= 'Z')
            {
                scalar += 0x20;
            }
            else if (scalar == 0x0401)
            {
                scalar = 0x0451;
            }
            key = unchecked((key ^ (ulong)scalar) * prime);
            hasAny = true;
        }
        // Setting the low bit keeps a real key from ever being 0, which is reserved for words
        // without letters or digits; punctuation is skipped, so "Hello," and "hello" share a key.
        return hasAny ? key | 1UL : 0UL;
    }

    static bool IsNumber(string chunk)
    {
        var scalars = Chars.Scalars(chunk).Where(IsLetterOrDigit).ToList();
        if (scalars.Count == 0)
        {
            return false;
        }
        // "42," counts as a number; otherwise the letters and digits taken together must form a
        // NumberWords entry, so "Пять!" counts and "десять" does not.
        if (scalars.All(c => Chars.Category(c) == UnicodeCategory.DecimalDigitNumber))
        {
            return true;
        }
        return NumberWords.Contains(Chars.Lower(Chars.FromScalars(scalars)));
    }

    /// <summary>
    /// Trailing run of ,;:.!?… taken from the end: "go," gives "," and "wait?!" gives "?!".
    /// </summary>
    static string TrailingMarks(string s) =>
        string.Concat(Enumerable.Reverse(Chars.Of(s)).TakeWhile(c => Chars.In(c, ",;:.!?…")).Reverse());

    /// <summary>
    /// Сворачивает слово или группу до шести слов, повторённую подряд (слово — от пяти раз,
    /// группа — от трёх), до одного вхождения; знаки в конце берутся у последнего повтора.
    /// Повторы чисел не сворачиваются.
    /// </summary>
    internal static string WithoutLoops(string text)
    {
        var words = Chars.SplitWhitespace(text);
        // A loop needs at least five words: a single word needs five copies, and the smallest
        // group, two words, needs three.
        if (words.Count < 5)
        {
            return text;
        }
        // Keys let words match regardless of punctuation and of case in Latin and basic Cyrillic.
        var keys = words.Select(LoopKey).ToArray();
        var output = new List<string>();
        var i = 0;
        var changed = false;
        while (i < words.Count)
        {
            (int N, int Q)? winner = null;
            var numberLoop = false;
            for (var n = 1; n <= 6; n++)
            {
                // A word with key 0 never starts a unit.
                if (i + n > words.Count || keys[i] == 0)
                {
                    continue;
                }
                var q = 1;
                // q counts how many times the n-word unit occurs in a row from i.
                while (i + (q + 1) * n <= words.Count && UnitRepeats(keys, i, q, n))
                {
                    q++;
                }
                if (q < (n == 1 ? 5 : 3))
                {
                    continue;
                }
                // Units made of numbers are never collapsed; numberLoop records that one was seen.
                if (Enumerable.Range(i, n).All(k => IsNumber(words[k])))
                {
                    numberLoop = true;
                    continue;
                }
                // The unit covering the most words wins, and on a tie the shorter unit found first
                // stays: "no no no no no no" covers six words both as n = 1, q = 6 and as n = 2, q
                // = 3, and collapses to "no".
                if (winner is { } w && n * q <= w.N * w.Q)
                {
                    continue;
                }
                winner = (n, q);
            }
            if (winner is not { } win)
            {
                var boundary = i + 1;
                // With no winner but a number loop, the number words from i onward are copied
                // unchanged, stopping five words short of the run's end but copying at least one
                // word, so positions near its end are examined again.
                if (numberLoop)
                {
                    boundary = i;
                    while (boundary < words.Count && IsNumber(words[boundary]))
                    {
                        boundary++;
                    }
                    boundary = Math.Max(i + 1, boundary - 5);
                }
                output.AddRange(words.Skip(i).Take(boundary - i));
                i = boundary;
                continue;
            }
            var unit = words.Skip(i).Take(win.N).ToList();
            var finalWord = unit[unit.Count - 1];
            // The kept unit takes its trailing marks from the last copy: "go, go, go, go, go."
            // becomes "go.".
            unit[unit.Count - 1] = Chars.DropLast(finalWord, Chars.Count(TrailingMarks(finalWord)))
                + TrailingMarks(words[i + win.N * win.Q - 1]);
            output.AddRange(unit);
            i += win.N * win.Q;
            changed = true;
        }
        // The text is rebuilt only if something collapsed, and then its words are joined by single
        // spaces.
        return changed ? string.Join(" ", output) : text;
    }

    /// <summary>
    /// True when copy number reps, counted from 0 at i, has the same keys as the first copy; the
    /// caller checks that the copy fits.
    /// </summary>
    static bool UnitRepeats(ulong[] keys, int i, int reps, int n)
    {
        for (var k = 0; k < n; k++)
        {
            if (keys[i + reps * n + k] != keys[i + k])
            {
                return false;
            }
        }
        return true;
    }
}
