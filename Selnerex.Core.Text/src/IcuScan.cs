using System.Globalization;

namespace Selnerex.Core.Text;

/// <summary>Word boundaries and category tests over Unicode scalars.</summary>
internal static class IcuScan
{
    /// <summary>
    /// This leans on the order of UnicodeCategory, where everything up to OtherNumber is a letter,
    /// combining mark or number. Private-use placeholders fall outside it, so they never join a
    /// word.
    /// </summary>
    public static bool IsWordScalar(int v) => v == '_' || Chars.Category(v) is <= UnicodeCategory.OtherNumber;
    public static bool IsDecimalScalar(int v) => Chars.Category(v) == UnicodeCategory.DecimalDigitNumber;

    /// <summary>
    /// A lone surrogate yields -1 over one unit, so scans step past it and never count it as a
    /// word.
    /// </summary>
    private static (int Scalar, int Units) At(string s, int i) =>
        char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])
            ? (char.ConvertToUtf32(s[i], s[i + 1]), 2)
            : (char.IsSurrogate(s[i]) ? -1 : s[i], 1);

    /// <summary>
    /// Find visible runs. Word characters on both sides of `isJoiner` stay together; this handles
    /// mixed scripts, `well-known`, `don't`, and rejects placeholders.
    ///
    /// Done in integers on purpose: `Regex` hands back strings, and a corpus of ten thousand
    /// lines means a great deal of allocation. Nothing here allocates per scalar.
    /// </summary>
    public static List<(int Start, int Length)> Runs(
        string text, Func<int, bool> isWord, Func<int, bool> isJoiner)
    {
        var list = new List<(int Start, int Length)>();

        var i = 0;
        while (i < text.Length)
        {
            var (v, units) = At(text, i);
            if (v < 0 || !isWord(v)) { i += units; continue; }

            var start = i;
            i += units;
            while (true)
            {
                if (i < text.Length)
                {
                    var (wv, u) = At(text, i);
                    if (wv >= 0 && isWord(wv)) { i += u; continue; }
                }
                if (i >= text.Length) break;
                var (jv, ju) = At(text, i);
                // A joiner at the text's end, or one not followed by a word scalar, ends the run
                // before the joiner itself.
                if (jv < 0 || !isJoiner(jv) || i + ju >= text.Length) break;
                var (nv, _) = At(text, i + ju);
                if (nv < 0 || !isWord(nv)) break;
                i += ju;
            }
            list.Add((start, i - start));
        }
        return list;
    }
}
