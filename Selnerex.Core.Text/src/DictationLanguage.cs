/*
 * Decides whether an English dictation result should give way to a Russian alternative. It returns
 * Recovery.Raw to use the raw transcript, Recovery.Local carrying the local Russian text, or null
 * to keep the text. RecoveryFor first requires the text to have no Russian letters and at least
 * two tokens, and to be judged English by the dominant-language function, which defaults to
 * ScriptLanguage. Evidence comes from Matches, which counts Russian–English cue pairs shared
 * between token sets. The local path also rejects identifier-like words, differing digit runs and
 * token counts more than threefold apart.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Selnerex.Core.Text;

public static class DictationLanguage
{
    private const string RussianLetters = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";

    /// <summary>
    /// Counts Cyrillic-block code points (U+0400–U+04FF) against ASCII Latin letters and returns
    /// the larger side; a tie, including text with neither, gives null, so "ok да" (two each)
    /// returns null.
    /// </summary>
    public static string? ScriptLanguage(string text)
    {
        int russian = 0, english = 0;
        foreach (var scalarRune in text.EnumerateRunes())
        {
            var scalar = scalarRune.Value;
            if (scalar is >= 0x0400 and <= 0x04FF) { russian++; continue; }
            if (scalar is >= 0x61 and <= 0x7A or >= 0x41 and <= 0x5A) english++;
        }
        return russian > english ? "ru" : english > russian ? "en" : null;
    }

    /// <summary>
    /// Accepts an exact answer or a subtag such as "en-US"; the exact test is case-sensitive, the
    /// prefix test is not, and a null answer never matches.
    /// </summary>
    private static bool Is(Func<string, string?> dominant, string text, string language)
    {
        var actual = dominant(text);
        return actual is not null &&
               (actual == language ||
                actual.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase));
    }

    public static Recovery? RecoveryFor(
        string text,
        string raw,
        string? local,
        Func<string, string?>? dominantLanguage = null)
    {
        var dominant = dominantLanguage ?? ScriptLanguage;
        // The text must hold no Russian letters and at least one ASCII letter, or there is nothing
        // English to recover from.
        if (HasRussianLetter(text) || !Chars.Of(text).Any(c => Chars.IsAscii(c) && Chars.IsLetter(c)))
        {
            return null;
        }

        var rawRussian = HasRussianLetter(raw);
        if (!rawRussian && (local is null || !HasRussianLetter(local))) return null;

        var englishTokens = Tokens(text);
        if (englishTokens.Count < 2 || !Is(dominant, text, "en")) return null;

        // A Russian raw transcript wins if it reads as Russian and shares at least one cue pair
        // with the English tokens; content cues are not required here, so one pronoun or
        // question-word pair is enough.
        if (rawRussian)
        {
            return Is(dominant, raw, "ru") && Matches(raw, englishTokens, requireContent: false) > 0
                ? new Recovery.Raw()
                : null;
        }

        // For the local path, local must be an all-Russian phrase of two or more tokens, and raw
        // must be non-empty and read as English.
        if (local is null || !RussianPhrase(local, dominant) || raw.Length == 0 || !Is(dominant, raw, "en"))
            return null;

        var russianTokens = Tokens(local);
        var rawTokens = Tokens(raw);
        // Token counts may differ at most threefold: 2 English tokens against 7 Russian fails
        // because 7 > 6.
        if (HasIdentifier(raw) || HasIdentifier(text) || !Digits(local).SequenceEqual(Digits(raw)) ||
            !Digits(local).SequenceEqual(Digits(text)) ||
            englishTokens.Count > 3 * russianTokens.Count || russianTokens.Count > 3 * englishTokens.Count)
            return null;

        // Both raw and text must share at least two cue pairs with local, and Matches gives zero
        // for either unless a content cue is among them.
        return Matches(local, rawTokens) >= 2 && Matches(local, englishTokens) >= 2
            ? new Recovery.Local(local)
            : null;
    }

    /// <summary>
    /// Uses the 33-letter Russian alphabet, not the whole Cyrillic block that ScriptLanguage
    /// counts, so other Cyrillic letters do not count here.
    /// </summary>
    private static bool HasRussianLetter(string s) => s.IndexOfAny(RussianLetters.ToCharArray()) >= 0;

    private static bool RussianPhrase(string text, Func<string, string?> dominant) =>
        HasRussianLetter(text) &&
        !Chars.Of(text).Any(c => Chars.IsAscii(c) && Chars.IsLetter(c)) &&
        Tokens(text).Count >= 2 &&
        Is(dominant, text, "ru");

    private static List<string> Tokens(string text) => Chars.Split(Chars.Lower(text), c => !Chars.IsLetter(c));

    /// <summary>
    /// An optional plus, minus sign or hyphen, then digits with dot- or comma-joined groups, so
    /// "−3,5" and "1.000.000" each form one run.
    /// </summary>
    private static readonly Regex DigitRun =
        new(@"[+−-]?[0-9]+(?:[.,][0-9]+)*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Flags words of two or more capitals, like "API", or camel case with a lowercase letter
    /// directly before an uppercase one, like "getValue".
    /// </summary>
    private static readonly Regex IdentifierWord =
        new(@"^(?:[A-Z]{2,}|[A-Za-z]*[a-z][A-Z][A-Za-z]*)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Commas become dots and the minus sign becomes a hyphen, so "3,5" and "3.5" compare equal
    /// across local, raw and text.
    /// </summary>
    private static List<string> Digits(string text) =>
        DigitRun.Matches(text).Select(m => m.Value.Replace(",", ".", StringComparison.Ordinal).Replace("−", "-", StringComparison.Ordinal)).ToList();

    private static bool HasIdentifier(string text) => Uax29Words(text).Any(IdentifierWord.IsMatch);

    // Unicode word segmentation: words are letter, digit or connector runs.
    internal static bool IsLetterCharacter(string c) => Chars.IsLetter(c);
    /// <summary>
    /// Only the first scalar is tested.
    /// </summary>
    internal static bool IsDigitCharacter(string c) => c.Length > 0 && Chars.IsDecimalDigit(Chars.FirstScalar(c));
    internal static bool IsConnector(string c) => c is "_" or "‿" or "⁀" or "⁔" or "︳" or "︴" or "﹍" or "﹎" or "﹏" or "＿";
    internal static bool IsMidLetter(string c) =>
        c is "'" or "." or ":" or "·" or "״" or "‘" or "’" or "․" or "‧" or "︓" or "﹒" or "﹕" or "＇" or "．" or "：";

    internal static bool IsMidNum(string c) =>
        c is "'" or "," or "." or ";" or ";" or "،" or "؛" or "٫" or "٬" or "߸" or "‘" or "’" or "․" or "⁄" or "︐" or "︔" or "﹐" or "﹒" or "﹔" or "＇" or "，" or "．" or "；";

    /// <summary>
    /// Keeps a mid-letter or mid-number character inside a word only when the characters on both
    /// sides are letters, or both digits, so "don't" and "3.5" stay whole while "a-b" yields "a"
    /// and "b".
    /// </summary>
    private static IEnumerable<string> Uax29Words(string text)
    {
        var chars = Chars.Of(text);
        var word = new StringBuilder();
        string? last = null;

        for (var i = 0; i < chars.Length; i++)
        {
            var character = chars[i];
            if (IsLetterCharacter(character) || IsDigitCharacter(character) || IsConnector(character))
            {
                word.Append(character);
                last = character;
                continue;
            }

            // At the end of the text next is null, so a trailing apostrophe or dot always ends the
            // word.
            var next = i + 1 < chars.Length ? chars[i + 1] : null;
            if (word.Length > 0 && last is not null && next is not null)
            {
                if ((IsLetterCharacter(last) && IsLetterCharacter(next) && IsMidLetter(character)) ||
                    (IsDigitCharacter(last) && IsDigitCharacter(next) && IsMidNum(character)))
                {
                    word.Append(character);
                    continue;
                }
            }

            if (word.Length > 0) yield return word.ToString();
            word.Clear();
            last = null;
        }

        if (word.Length > 0) yield return word.ToString();
    }

    /// <summary>
    /// Each pair counts at most once in Matches, however many of its forms occur.
    /// </summary>
    private static readonly (string[] Russian, string[] English)[] Cues =
    {
        (["где", "куда"], ["where"]),
        (["почему", "зачем"], ["why"]),
        (["когда"], ["when"]),
        (["как"], ["how"]),
        (["что"], ["what"]),
        (["кто"], ["who"]),
        (["сегодня"], ["today"]),
        (["завтра"], ["tomorrow"]),
        (["вчера"], ["yesterday"]),
        (["спасибо"], ["thanks", "thank"]),
        (["давай", "давайте"], ["let", "lets"])
    };

    /// <summary>
    /// With requireContent, Matches returns zero unless at least one of these pairs is found.
    /// </summary>
    private static readonly (string[] Russian, string[] English)[] ContentCues =
    {
        (["отправь", "отправьте"], ["send"]),
        (["посылка", "посылку"], ["parcel", "package"]),
        (["ключ", "ключи"], ["key", "keys"]),
        (["рюкзак"], ["backpack"]),
        (["файл", "файлы"], ["file", "files"]),
        (["отчет", "отчёт"], ["report"])
    };

    private static readonly (string[] Russian, string[] English)[] Pronouns =
    {
        (["я", "мне", "меня"], ["i", "me"]),
        (["ты", "вы", "тебе", "вам"], ["you"]),
        (["мы", "нас", "нам"], ["we", "us"]),
        (["это", "этот", "эту"], ["this", "it", "that"]),
        (["моя", "мой", "мои"], ["my", "mine"])
    };

    /// <summary>
    /// Sums pairs from all three tables where some Russian form is a token of the Russian text and
    /// some English form is in the given set; "отправь мне файл" against "send me the file" finds
    /// send and file plus me, giving 3.
    /// </summary>
    private static int Matches(string russian, IReadOnlyCollection<string> english, bool requireContent = true)
    {
        var source = new HashSet<string>(Tokens(russian));
        var target = new HashSet<string>(english);
        bool found((string[] Russian, string[] English) cue) => cue.Russian.Any(source.Contains) && cue.English.Any(target.Contains);
        var content = ContentCues.Count(found);
        if (requireContent && content == 0) return 0;
        return content + Cues.Count(found) + Pronouns.Count(found);
    }

    /// <summary>
    /// Raw means the raw transcript as is; Local carries the Russian text that passed the checks.
    /// </summary>
    public abstract record Recovery
    {
        public sealed record Raw : Recovery;

        public sealed record Local(string Text) : Recovery;
    }
}
