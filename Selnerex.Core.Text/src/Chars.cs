using System.Text;
using System.Globalization;

namespace Selnerex.Core.Text;

/// <summary>
/// Text-unit primitives: the reference unit of a string is the extended grapheme cluster.
/// </summary>
internal static class Chars
{
    // Pre-built single-unit strings for the first 1280 code units:
    // avoids a char->string allocation per unit in the per-character loops below.
    private static readonly string[] Ascii = Enumerable.Range(0, 1280).Select(i => ((char)i).ToString()).ToArray();

    // One-to-many upper-case mappings that the invariant culture does not apply.
    private static readonly Dictionary<int, string> FullUpper = new()
    {
        [0xDF] = "SS", [0x149] = "ʼN", [0x1F0] = "J̌", [0x390] = "Ϊ́", [0x3B0] = "Ϋ́", [0x587] = "ԵՒ",
        [0x1E96] = "H̱", [0x1E97] = "T̈", [0x1E98] = "W̊", [0x1E99] = "Y̊", [0x1E9A] = "Aʾ",
        [0x1F50] = "Υ̓", [0x1F52] = "Υ̓̀", [0x1F54] = "Υ̓́", [0x1F56] = "Υ̓͂",
        [0x1F80] = "ἈΙ", [0x1F81] = "ἉΙ", [0x1F82] = "ἊΙ", [0x1F83] = "ἋΙ", [0x1F84] = "ἌΙ", [0x1F85] = "ἍΙ", [0x1F86] = "ἎΙ", [0x1F87] = "ἏΙ",
        [0x1F88] = "ἈΙ", [0x1F89] = "ἉΙ", [0x1F8A] = "ἊΙ", [0x1F8B] = "ἋΙ", [0x1F8C] = "ἌΙ", [0x1F8D] = "ἍΙ", [0x1F8E] = "ἎΙ", [0x1F8F] = "ἏΙ",
        [0x1F90] = "ἨΙ", [0x1F91] = "ἩΙ", [0x1F92] = "ἪΙ", [0x1F93] = "ἫΙ", [0x1F94] = "ἬΙ", [0x1F95] = "ἭΙ", [0x1F96] = "ἮΙ", [0x1F97] = "ἯΙ",
        [0x1F98] = "ἨΙ", [0x1F99] = "ἩΙ", [0x1F9A] = "ἪΙ", [0x1F9B] = "ἫΙ", [0x1F9C] = "ἬΙ", [0x1F9D] = "ἭΙ", [0x1F9E] = "ἮΙ", [0x1F9F] = "ἯΙ",
        [0x1FA0] = "ὨΙ", [0x1FA1] = "ὩΙ", [0x1FA2] = "ὪΙ", [0x1FA3] = "ὫΙ", [0x1FA4] = "ὬΙ", [0x1FA5] = "ὭΙ", [0x1FA6] = "ὮΙ", [0x1FA7] = "ὯΙ",
        [0x1FA8] = "ὨΙ", [0x1FA9] = "ὩΙ", [0x1FAA] = "ὪΙ", [0x1FAB] = "ὫΙ", [0x1FAC] = "ὬΙ", [0x1FAD] = "ὭΙ", [0x1FAE] = "ὮΙ", [0x1FAF] = "ὯΙ",
        [0x1FB2] = "ᾺΙ", [0x1FB3] = "ΑΙ", [0x1FB4] = "ΆΙ", [0x1FB6] = "Α͂", [0x1FB7] = "Α͂Ι", [0x1FBC] = "ΑΙ",
        [0x1FC2] = "ῊΙ", [0x1FC3] = "ΗΙ", [0x1FC4] = "ΉΙ", [0x1FC6] = "Η͂", [0x1FC7] = "Η͂Ι", [0x1FCC] = "ΗΙ",
        [0x1FD2] = "Ϊ̀", [0x1FD3] = "Ϊ́", [0x1FD6] = "Ι͂", [0x1FD7] = "Ϊ͂",
        [0x1FE2] = "Ϋ̀", [0x1FE3] = "Ϋ́", [0x1FE4] = "Ρ̓", [0x1FE6] = "Υ͂", [0x1FE7] = "Ϋ͂",
        [0x1FF2] = "ῺΙ", [0x1FF3] = "ΩΙ", [0x1FF4] = "ΏΙ", [0x1FF6] = "Ω͂", [0x1FF7] = "Ω͂Ι", [0x1FFC] = "ΩΙ",
        [0xFB00] = "FF", [0xFB01] = "FI", [0xFB02] = "FL", [0xFB03] = "FFI", [0xFB04] = "FFL", [0xFB05] = "ST", [0xFB06] = "ST",
        [0xFB13] = "ՄՆ", [0xFB14] = "ՄԵ", [0xFB15] = "ՄԻ", [0xFB16] = "ՎՆ", [0xFB17] = "ՄԽ",
    };

    // CJK numeral characters (common, formal and Japanese forms) counted as numbers.
    private static readonly HashSet<int> HanNumerals = new()
    {
        0x3007, 0x4E00, 0x4E8C, 0x4E09, 0x56DB, 0x4E94, 0x516D, 0x4E03, 0x516B, 0x4E5D, 0x5341, 0x767E, 0x5343,
        0x4E07, 0x5104, 0x4EBF, 0x5146, 0x96F6, 0x4E24, 0x5169, 0x5EFF, 0x5345, 0x58F9, 0x8D30, 0x53C1, 0x8086,
        0x4F0D, 0x9646, 0x67D2, 0x634C, 0x7396, 0x62FE, 0x4F70, 0x4EDF, 0x842C, 0x58F1, 0x5F10, 0x53C2,
    };

    public static string[] Of(string s)
    {
        // Empty input yields an empty array rather than a single empty unit.
        if (s.Length == 0) return Array.Empty<string>();
        if (IsSimple(s))
        {
            var r = new string[s.Length];
            for (int k = 0; k < s.Length; k++) r[k] = One(s[k]);
            return r;
        }
        var list = new List<string>(s.Length);
        // On .NET 5 and later the text-element enumerator follows the extended grapheme cluster
        // rules.
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) list.Add(e.GetTextElement());
        return list.ToArray();
    }

    public static int[] Bounds(string s)
    {
        if (IsSimple(s))
        {
            var r = new int[s.Length + 1];
            // The empty string also lands here and yields [0], so the unit count is always
            // b.Length - 1.
            for (int k = 0; k <= s.Length; k++) r[k] = k;
            return r;
        }
        var list = new List<int>(s.Length + 1);
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) list.Add(e.ElementIndex);
        // The closing entry makes b[count] the end of the string, so b[k]..b[k + 1] spans unit k
        // for every k.
        list.Add(s.Length); return list.ToArray();
    }

    /// <summary>
    /// Agrees with Of(s).Length and with Bounds(s).Length - 1.
    /// </summary>
    public static int Count(string s) => s.Length == 0 ? 0 : IsSimple(s) ? s.Length : new StringInfo(s).LengthInTextElements;

    // ASCII-independent fast path: when every unit is a single, non-combining BMP scalar, every unit
    // boundary falls between elements and the GraphemeClusterBreak segmentation equals the split.
    private static bool IsSimple(string s)
    {
        foreach (char c in s)
        {
            // Code units below U+0300 are neither marks nor joiners, but '\r' pairs with a
            // following '\n' into one unit.
            if (c < 0x300) { if (c == '\r') return false; continue; }
            if (char.IsSurrogate(c)) return false;   // astral scalars: always segment
            var u = CharUnicodeInfo.GetUnicodeCategory(c);
            if (u is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or
                UnicodeCategory.EnclosingMark or UnicodeCategory.Format) return false;
            // Hangul conjoining jamo (U+1100-U+11FF) and syllables (U+AC00-U+D7AF) compose.
            if ((c >= 0x1100 && c <= 0x11FF) || (c >= 0xAC00 && c <= 0xD7AF)) return false;
            // Scripts in these ranges build clusters from vowel signs and virama sequences that a
            // per-code-unit split would break apart.
            if ((c >= 0xE00 && c <= 0xEFF) || (c >= 0x900 && c <= 0xDFF)) return false;   // Thai/Lao and the Indic blocks
        }
        return true;
    }

    // pooled strings for the first 1280 code units: avoids a char->string allocation per unit;
    // anything above falls back to the allocating conversion.
    private static string One(char c) => c < Ascii.Length ? Ascii[c] : c.ToString();

    // First/last unit without segmenting the whole string where a single code unit settles it;
    // otherwise the string goes through the text-element segmentation.
    public static string? First(string s) => s.Length == 0 ? null : s.Length == 1 || IsSimpleAt(s, 0) ? One(s[0]) : FirstBySegmenter(s);
    public static string? Last(string s)
    {
        if (s.Length == 0) return null;
        char terminal = s[^1];
        // Below U+0300 the last code unit is taken as the whole last unit, except '\n', which may
        // close a CRLF pair.
        if (terminal < 0x300 && terminal != '\n' && terminal != '\r') return One(terminal);
        // A final '\r' cannot join anything after it, so it stands alone; a final '\n', or any
        // code unit from U+0300 up, needs full segmentation because it may belong to a CRLF pair
        // or a cluster.
        return terminal == '\r' ? "\r" : Of(s)[^1];
    }
    private static string FirstBySegmenter(string s)
    {
        var e = StringInfo.GetTextElementEnumerator(s);
        // Only reached for strings of two or more code units, so this first MoveNext always
        // succeeds.
        e.MoveNext();
        return e.GetTextElement();
    }
    private static bool IsSimpleAt(string s, int i)
    {
        char c = s[i];
        // Only the next code unit is checked; a '\r' or a surrogate sends the whole string to the
        // segmenter.
        if (c == '\r' || char.IsSurrogate(c)) return false;   // CRLF pair / astral: segment the string
        if (i + 1 >= s.Length) return true;
        char n = s[i + 1];
        if (n < 0x300) return true;                            // ASCII / Latin-1-Ext
        if (char.IsSurrogate(n)) return false;
        // Hangul jamo/syllables and the Thai/Lao and Indic blocks may join the preceding code unit.
        if ((n >= 0x1100 && n <= 0x11FF) || (n >= 0xAC00 && n <= 0xD7AF)) return false;
        if ((n >= 0xE00 && n <= 0xEFF) || (n >= 0x900 && n <= 0xDFF)) return false;
        var u = CharUnicodeInfo.GetUnicodeCategory(n);
        return u is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or
                    UnicodeCategory.EnclosingMark or UnicodeCategory.Format);
    }

    public static string DropFirst(string s, int n = 1)
    {
        // A non-positive n returns s unchanged.
        if (n <= 0 || s.Length == 0) return s;
        // b[n] is where unit n starts; for "abc" and n = 1 this gives s[1..] = "bc". Dropping the
        // unit count or more leaves "".
        var b = Bounds(s); return n < b.Length - 1 ? s[b[n]..] : "";
    }
    public static string DropLast(string s, int n = 1)
    {
        if (n <= 0 || s.Length == 0) return s;
        // b has Count + 1 entries, so b[^(1 + n)] is where the n-th unit from the end starts; for
        // "abc" and n = 1, b = [0,1,2,3] and the result is s[..2] = "ab". Dropping the unit count
        // or more leaves "".
        var b = Bounds(s); return n < b.Length - 1 ? s[..b[^(1 + n)]] : "";
    }

    /// <summary>Cap a string to <paramref name="n"/> units: keep the first n
    /// grapheme clusters, drop the tail.</summary>
    public static string Prefix(string s, int n)
    {
        if (n <= 0) return "";
        var b = Bounds(s);
        // An n at or above the unit count returns s whole; "abc" with n = 2 gives s[..2] = "ab".
        return n < b.Length - 1 ? s[..b[n]] : s;
    }
    /// <summary>Keep the last <paramref name="n"/> units: the complement of
    /// <see cref="Prefix"/> for tail caps (pauses, punctuation runs).</summary>
    public static string Suffix(string s, int n)
    {
        if (n <= 0) return "";
        var b = Bounds(s);
        // "abc" with n = 2 gives s[b[^3]..] = s[1..] = "bc"; an n at or above the unit count
        // returns s whole.
        return n < b.Length - 1 ? s[b[^(1 + n)]..] : s;
    }

    public static bool HasSuffix(string s, string suffix)
    {
        if (suffix.Length == 0) return true;
        if (!s.EndsWith(suffix, StringComparison.Ordinal)) return false;
        // EndsWith works on UTF-16 code units, so a suffix can split a unit on its left edge: the
        // "\r\n" pair, or a combining mark / ZWJ sequence still adhering to the cut.
        if (suffix.Length == s.Length) return true;
        // A suffix that opens with a joining scalar attaches to the unit before it in s, and a
        // leading '\n' right after an '\r' in s completes a CRLF pair, so either case means the
        // match cuts through a unit.
        return !Joins(suffix, 0) && !(s[^(suffix.Length + 1)] == '\r' && suffix[0] == '\n');
    }
    public static bool HasPrefix(string s, string prefix)
    {
        if (prefix.Length == 0) return true;
        if (!s.StartsWith(prefix, StringComparison.Ordinal)) return false;
        // StartsWith works on UTF-16 code units, so a prefix can split a unit on its right edge:
        // the '\r' of a CRLF pair, or a composed unit still joining past the cut point.
        if (prefix.Length == s.Length) return true;
        // Mirror of the suffix rule: the code unit right after the match must not join back onto
        // it, and a trailing '\r' must not be followed by the '\n' of its pair.
        return !Joins(s, prefix.Length) && !(prefix[^1] == '\r' && s[prefix.Length] == '\n');
    }
    /// <summary>True when the scalar starting at <paramref name="i"/> cannot open a new unit: a combining
    /// mark / ZWJ / variation selector, or the low half of a surrogate pair (never the start of a unit).</summary>
    private static bool Joins(string s, int i)
    {
        if (i >= s.Length) return false;
        char c = s[i];
        if (c < 0x300) return false;              // ASCII / Latin-1-Supplement: never a mark or joiner
        if (char.IsLowSurrogate(c)) return true;  // astral (emoji): low half adheres to its high half
        // This overload reads a surrogate pair starting at i as one scalar.
        var u = CharUnicodeInfo.GetUnicodeCategory(s, i);
        return u is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
               || c == 0x200D || (c is >= '\uFE00' and <= '\uFE0F');
    }

    /// <summary>Split into tokens: consecutive units that do not satisfy
    /// <paramref name="isSeparator"/>; separators are dropped.</summary>
    public static List<string> Split(string s, Func<string, bool> isSeparator)
    {
        var tokens = new List<string>();
        var buf = new StringBuilder();
        foreach (var unit in Of(s))
        {
            if (isSeparator(unit))
            {
                // A run of separators closes at most one token, so no empty tokens are produced.
                if (buf.Length > 0) { tokens.Add(buf.ToString()); buf.Clear(); }
            }
            else buf.Append(unit);
        }
        if (buf.Length > 0) tokens.Add(buf.ToString());
        return tokens;
    }

    public static List<string> SplitWhitespace(string s) => Split(s, IsWhitespace);

    /// <summary>Split on a single ASCII separator, dropping the empty runs.</summary>
    public static List<string> Split(string s, char separator)
    {
        var tokens = new List<string>();
        // This splits on code units, not grapheme clusters; consecutive, leading or trailing
        // separators yield no empty tokens.
        foreach (var t in s.Split(separator)) if (t.Length > 0) tokens.Add(t);
        return tokens;
    }

    // MARK: — Unit-level predicates
    //
    // Each predicate below classifies the first scalar of a unit; a combining mark or modifier that
    // follows it does not change the answer.

    /// <summary>The first UTF-32 scalar of a cluster (0 for an empty string; large planes included).</summary>
    public static int FirstScalar(string c) =>
        c.Length == 0 ? 0
                      : char.IsHighSurrogate(c[0]) && c.Length > 1 && char.IsLowSurrogate(c[1]) ? char.ConvertToUtf32(c[0], c[1]) : c[0];

    /// <summary>
    /// Null or empty input is false for every predicate in this group.
    /// </summary>
    public static bool IsLetter(string c) => c is { Length: > 0 } && IsAlphabetic(FirstScalar(c));
    public static bool IsNumber(string c) => c is { Length: > 0 } && IsNumeric(FirstScalar(c));
    public static bool IsLetterOrNumber(string c) => c is { Length: > 0 } && (IsAlphabetic(FirstScalar(c)) || IsNumeric(FirstScalar(c)));
    public static bool IsWhitespace(string c) => c is { Length: > 0 } && IsWhiteSpaceScalar(FirstScalar(c));
    public static bool IsNewline(string c) => c is { Length: > 0 } && IsNewlineScalar(FirstScalar(c));
    public static bool IsPunctuation(string c) => c is { Length: > 0 } && IsPunctuationScalar(FirstScalar(c));
    public static bool IsSymbol(string c) => c is { Length: > 0 } && IsSymbolScalar(FirstScalar(c));
    /// <summary>
    /// "\r\n" is a single unit but two code units, hence its own check.
    /// </summary>
    public static bool IsAscii(string c) => c is { Length: > 0 } && (c == "\r\n" || (c.Length == 1 && c[0] < 128));

    /// <summary>True when the unit is uppercase: a single scalar by its property, a longer unit by
    /// case mapping.</summary>
    public static bool IsUpper(string? c)
    {
        if (c is not { Length: > 0 }) return false;
        int f = FirstScalar(c);
        // A unit is a single scalar when its length is 1, or 2 for a scalar above U+FFFF; "A"
        // takes the property test, while "A" followed by a combining mark takes the mapping test.
        if (c.Length == (f > 0xFFFF ? 2 : 1)) return IsUppercaseScalar(f);
        // Multi-scalar unit: uppercase when upper-casing leaves it unchanged and lower-casing changes it.
        return Upper(c) == c && Lower(c) != c;
    }
    public static bool IsLower(string? c)
    {
        if (c is not { Length: > 0 }) return false;
        int f = FirstScalar(c);
        if (c.Length == (f > 0xFFFF ? 2 : 1)) return IsLowercaseScalar(f);
        return Lower(c) == c && Upper(c) != c;
    }
    public static bool IsCased(string? c)
    {
        if (c is not { Length: > 0 }) return false;
        int f = FirstScalar(c);
        if (c.Length == (f > 0xFFFF ? 2 : 1) && (IsUppercaseScalar(f) || IsLowercaseScalar(f) || IsTitlecase(f))) return true;
        // A multi-scalar unit also counts as cased when either mapping changes it.
        return Upper(c) != c || Lower(c) != c;
    }

    // MARK: — Unicode casing

    /// <summary>Invariant lower-casing; a remaining capital dotted I becomes i with a combining dot.</summary>
    public static string Lower(string s)
    {
        string r = s.ToLowerInvariant();
        return r.Contains('İ') ? r.Replace("İ", "i̇") : r;
    }

    /// <summary>Invariant upper-casing plus the one-to-many mappings of <see cref="FullUpper"/>.
    /// Fast path avoids StringBuilder when no such mapping applies.</summary>
    public static string Upper(string s)
    {
        string invariant = s.ToUpperInvariant();
        bool hasFull = false;
        // Every FullUpper key is a BMP code point, so checking single code units finds all of
        // them.
        foreach (var c in invariant)
            if (FullUpper.ContainsKey(c)) { hasFull = true; break; }
        if (!hasFull) return invariant;
        // The extra capacity covers the growth from expansions; "ß" becomes "SS", one code unit
        // longer.
        var sb = new StringBuilder(invariant.Length + 4);
        foreach (var c in invariant)
        {
            if (FullUpper.TryGetValue(c, out var mapped)) sb.Append(mapped);
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>General category for a full Unicode scalar.</summary>
    public static UnicodeCategory Category(int v) =>
        v > 0xFFFF ? CharUnicodeInfo.GetUnicodeCategory(v) : CharUnicodeInfo.GetUnicodeCategory((char)v);

    /// <summary>Letter test by general category (Lu/Ll/Lt/Lm/Lo/Nl), plus the Cyrillic block, circled
    /// and squared Latin letters, and the vowel signs of Hebrew, Arabic, the Indic scripts, Thai and Lao.</summary>
    public static bool IsAlphabetic(int v)
    {
        if (v < 0x80) return v is >= 0x61 and <= 0x7A or >= 0x41 and <= 0x5A;
        // The whole Cyrillic block counts as letters except U+0482 to U+0489.
        if (v is >= 0x400 and <= 0x4FF) return v is < 0x482 or > 0x489;   // Cyrillic, minus the thousands sign and combining marks
        var c = Category(v);
        switch (c)
        {
            case UnicodeCategory.UppercaseLetter:
            case UnicodeCategory.LowercaseLetter:
            case UnicodeCategory.TitlecaseLetter:
            case UnicodeCategory.ModifierLetter:
            case UnicodeCategory.OtherLetter:
            case UnicodeCategory.LetterNumber:
                return true;
            case UnicodeCategory.OtherSymbol:
                // circled Latin letters, squared / circled / negative squared Latin capitals
                return v is >= 0x24B6 and <= 0x24E9 or >= 0x1F130 and <= 0x1F149
                    or >= 0x1F150 and <= 0x1F169 or >= 0x1F170 and <= 0x1F189;
            case UnicodeCategory.NonSpacingMark:
            case UnicodeCategory.SpacingCombiningMark:
                return v == 0x345
                    || (v is >= 0x5B0 and <= 0x5C7 && v is not (0x5BE or 0x5C0 or 0x5C3 or 0x5C6))   // Hebrew points
                    || v is >= 0x610 and <= 0x61A or >= 0x64B and <= 0x657 or >= 0x659 and <= 0x65F   // Arabic vowel marks
                    || (v is >= 0x900 and <= 0xDFF && !IsIndicNonAlphabeticMark(v))                   // Indic vowel signs
                    || v is >= 0xE31 and <= 0xE3A or >= 0xE47 and <= 0xE4D                              // Thai
                    || v is >= 0xEB1 and <= 0xECD;                                                      // Lao
            default:
                return false;
        }
    }

    /// <summary>
    /// Each Indic block spans 128 code points starting at a multiple of 0x80, so the low seven bits
    /// give the position inside the block; U+094D gives 0x94D &amp; 0x7F = 0x4D, and U+093C gives
    /// 0x3C.
    /// </summary>
    private static bool IsIndicNonAlphabeticMark(int v) => (v & 0x7F) is 0x3C or 0x4D;  // nukta and virama positions of each Indic block
    /// <summary>Number test by general category: Nd/Nl/No, plus the CJK numeral characters.</summary>
    public static bool IsNumeric(int v)
    {
        if (v < 0x80) return v is >= 0x30 and <= 0x39;
        var c = Category(v);
        // 0x3007 is the smallest entry in HanNumerals, so lower values skip the set lookup.
        return c is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber || (v >= 0x3007 && HanNumerals.Contains(v));
    }

    public static bool IsDecimalDigit(int v) => v < 0x80 ? v is >= 0x30 and <= 0x39 : Category(v) == UnicodeCategory.DecimalDigitNumber;

    /// <summary>Unicode White_Space, U+2028/U+2029 included.</summary>
    public static bool IsWhiteSpaceScalar(int v) => v switch {
        0x9 or 0xA or 0xB or 0xC or 0xD or 0x20 or
        0x85 or 0xA0 or 0x1680 or 0x2000 or 0x2001 or 0x2002 or 0x2003 or 0x2004 or 0x2005 or 0x2006 or 0x2007 or
        0x2008 or 0x2009 or 0x200A or 0x2028 or 0x2029 or 0x202F or 0x205F or 0x3000 => true,
        _ => false,
    };

    /// <summary>Line-break scalars: LF, VT, FF, CR, NEL, LS and PS.</summary>
    public static bool IsNewlineScalar(int v) => v is >= 0xA and <= 0xD or 0x85 or 0x2028 or 0x2029;

    /// <summary>Unicode punctuation categories Pc/Pd/Ps/Pe/Pi/Pf/Po (supports non-BMP).</summary>
    public static bool IsPunctuationScalar(int v) => Category(v) is >= UnicodeCategory.ConnectorPunctuation and <= UnicodeCategory.OtherPunctuation;
    /// <summary>Unicode symbol categories Sm/Sc/Sk/So (supports non-BMP).</summary>
    public static bool IsSymbolScalar(int v) => Category(v) is >= UnicodeCategory.MathSymbol and <= UnicodeCategory.OtherSymbol;

    /// <summary>Unicode combining-mark categories Mn/Mc/Me as one integer predicate.</summary>
    public static bool IsMarkScalar(int v) => Category(v) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>Uppercase test for a single scalar: Lu, plus uppercase Roman numerals, circled
    /// capitals and squared / circled / negative squared Latin capitals.</summary>
    public static bool IsUppercaseScalar(int v)
    {
        if (v < 0x80) return v is >= 0x41 and <= 0x5A;
        // The Cyrillic capitals U+0400 to U+042F count as uppercase before any category lookup.
        if (v is >= 0x410 and <= 0x42F || v is >= 0x400 and <= 0x40F) return true;   // Cyrillic capitals
        return Category(v) == UnicodeCategory.UppercaseLetter
               || v is >= 0x2160 and <= 0x216F or >= 0x24B6 and <= 0x24CF
                    or >= 0x1F130 and <= 0x1F149 or >= 0x1F150 and <= 0x1F169 or >= 0x1F170 and <= 0x1F189;
    }
    /// <summary>Lowercase test for a single scalar: Ll, plus the lowercase modifier letters,
    /// lowercase Roman numerals and circled small letters.</summary>
    public static bool IsLowercaseScalar(int v)
    {
        if (v < 0x80) return v is >= 0x61 and <= 0x7A;
        // Likewise U+0430 to U+045F count as lowercase before any category lookup.
        if (v is >= 0x430 and <= 0x45F) return true;   // Cyrillic small letters
        return Category(v) == UnicodeCategory.LowercaseLetter
               || v is 0xAA or 0xBA or >= 0x2B0 and <= 0x2B8 or 0x2C0 or 0x2C1 or >= 0x2E0 and <= 0x2E4
                    or 0x345 or 0x37A or >= 0x1D2C and <= 0x1D6A or 0x1D78 or >= 0x1D9B and <= 0x1DBF
                    or 0x2071 or 0x207F or >= 0x2090 and <= 0x209C or >= 0x2170 and <= 0x217F
                    or >= 0x24D0 and <= 0x24E9 or 0x2C7C or 0x2C7D or 0xA69C or 0xA69D or 0xA770
                    or 0xA7F8 or 0xA7F9 or >= 0xAB5C and <= 0xAB5F;
    }

    private static bool IsTitlecase(int v) => Category(v) == UnicodeCategory.TitlecaseLetter;

    /// <summary>The UTF-32 scalars of a string.</summary>
    public static int[] Scalars(string s)
    {
        var list = new List<int>(s.Length);
        // EnumerateRunes yields U+FFFD for an unpaired surrogate, so ill-formed input still
        // produces one scalar per position.
        foreach (var rune in s.EnumerateRunes()) list.Add(rune.Value);
        return list.ToArray();
    }

    public static string FromScalars(IEnumerable<int> scalars)
    {
        var sb = new StringBuilder();
        // char.ConvertFromUtf32 throws for a surrogate code point or a value above 0x10FFFF.
        foreach (var v in scalars) sb.Append(char.ConvertFromUtf32(v));
        return sb.ToString();
    }

    /// <summary>True when <paramref name="c"/> is a single code unit contained in <paramref name="set"/>.</summary>
    public static bool In(string? c, string set) => c is { Length: 1 } && set.Contains(c[0]);

    /// <summary>
    /// string.Trim also removes line breaks, unlike TrimSpaces.
    /// </summary>
    public static string Trim(string s) => s.Trim();

    /// <summary>Trim tabs and space separators from both ends, leaving line breaks in place.</summary>
    public static string TrimSpaces(string s)
    {
        int start = 0, end = s.Length;
        while (start < end && IsSpaceUnit(s[start])) start++;
        while (end > start && IsSpaceUnit(s[end - 1])) end--;
        return s[start..end];
    }

    public static bool IsSpaceUnit(char c) => c == '\t' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;

    /// <summary>Concatenate the units in [<paramref name="from"/>, <paramref name="to"/>).</summary>
    public static string Join(string[] chars, int from, int to)
    {
        // An empty or reversed range gives ""; indices outside the array throw from the element
        // access.
        if (to <= from) return "";
        var sb = new StringBuilder();
        for (int k = from; k < to; k++) sb.Append(chars[k]);
        return sb.ToString();
    }

    public static string Join(IEnumerable<string> chars) => string.Concat(chars);
}
