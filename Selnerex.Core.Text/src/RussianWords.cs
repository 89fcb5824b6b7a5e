/*
 * Checks Russian words against word sets held elsewhere in this partial class, folding ё to е
 * before each lookup so both spellings match.
 */
namespace Selnerex.Core.Text;

internal static partial class RussianWords
{
    internal static string[] ListedForms() =>
        CommonForms.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

    internal static int CommonCount => Common.Count;

    public static bool IsCommon(string word)
    {
        var letters = 0;
        foreach (var c in word)
        {
            // Any character at U+0800 or above rejects the word, and the loop counts characters
            // rather than letters.
            if (c >= 0x0800) return false;
            letters++;
        }
        if (letters < 3) return false;
        return Common.Contains(word.Contains('ё') ? word.Replace('ё', 'е') : word);
    }

    public static bool IsFirstName(string word)
    {
        var normalized = word.Replace('ё', 'е');
        if (FirstNames.Contains(normalized)) return true;
        foreach (var ending in NameEndings)
        {
            if (!normalized.EndsWith(ending, StringComparison.Ordinal)) continue;
            // Strips the matched ending, then tries the stem bare and with а, я, ь or й appended,
            // to find the base name.
            var stem = normalized[..^ending.Length];
            if (Chars.Count(stem) < 2) continue;
            foreach (var suffix in new[] { "", "а", "я", "ь", "й" })
            {
                if (FirstNames.Contains(stem + suffix)) return true;
            }
        }
        return false;
    }
}
