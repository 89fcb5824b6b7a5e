/*
 * Splits text into tokens by Unicode scalar rather than by UTF-16 char, in input order. Each
 * scalar goes into exactly one token: a whitespace run, a word, or a single punctuation scalar. A
 * word may keep an apostrophe or hyphen between word scalars, a comma, period or colon between
 * digits, and a group space before a three-digit group. A word's key is folded by FoldScalar. A
 * word made only of ASCII digits and those separators becomes a Num token keyed by its raw text.
 */
using System.Globalization;
using System.Text;

namespace Selnerex.Core.Text;

// Токен лексера. Space — серия пробельных символов;
// Newline — в этой серии есть перевод строки.
internal sealed class NumTok
{
    public NumTokKind Kind;
    public string Text = "";
    /// <summary>
    /// Folded form for Word tokens; raw text for Num, Space and Punct tokens.
    /// </summary>
    public string Key = "";
    public bool Cyrillic;
    /// <summary>
    /// Set only for ASCII letters, and cleared whenever the token also holds Cyrillic.
    /// </summary>
    public bool Latin;
    /// <summary>
    /// Case of the first alphabetic scalar; stays false for tokens with no letters, such as plain
    /// digits.
    /// </summary>
    public bool Cap;
    public bool Newline;
}

internal static class NumLex
{
    public static bool IsDigit(int c) => c is >= '0' and <= '9';                      // 0x0030..0x0039 ASCII
    public static bool IsCyrillic(int c) => c is >= 0x0400 and <= 0x04FF;             // U+0400–U+04FF

    /// <summary>
    /// ASCII takes a fast path that admits only letters and digits, so underscore and punctuation
    /// split words. Above ASCII, letters, combining marks and decimal digits all count, which keeps
    /// combining accents inside their word.
    /// </summary>
    public static bool IsWordScalar(int v)
    {
        if (v < 0x80)
            return (v is >= 'a' and <= 'z') || (v is >= 'A' and <= 'Z') || (v is >= '0' and <= '9');
        if (IsCyrillic(v)) return true;
        return Chars.Category(v) switch
        {
            UnicodeCategory.LowercaseLetter or UnicodeCategory.UppercaseLetter or
            UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or
            UnicodeCategory.OtherLetter or UnicodeCategory.NonSpacingMark or
            UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or
            UnicodeCategory.DecimalDigitNumber => true,
            _ => false,
        };
    }

    // Кириллица пробелом не считается.
    public static bool IsSpaceScalar(int v)
    {
        // ASCII whitespace is the space plus tab through carriage return (0x09–0x0D).
        if (v < 0x80)
            return v == ' ' || (v is >= 0x09 and <= 0x0D);
        return !IsCyrillic(v) && Chars.IsWhiteSpaceScalar(v);
    }

    // Неразрывный, тонкий и узкий неразрывный пробелы — пробелы разряда.
    public static bool IsGroupSpace(int v) => v is 0x00A0 or 0x2009 or 0x202F;

    // Фолд для ключа — скаляр за скаляром.
    public static string FoldKey(string s)
    {
        // Runes keep surrogate pairs together, so each scalar is folded once.
        var sb = new StringBuilder(s.Length);
        foreach (var rune in s.EnumerateRunes())
            FoldScalar(rune.Value, sb);
        return sb.ToString();
    }

    public static void FoldScalar(int v, StringBuilder sb)
    {
        // Russian capitals fold by adding 0x20, e.g. Д (0x0414) becomes д (0x0434). Ё and ё fold
        // to е, so spellings with and without ё share a key. Other non-ASCII scalars go through
        // invariant lowercasing as a string, which may emit more than one char.
        switch (v)
        {
            case >= 'A' and <= 'Z':
                sb.Append((char)(v + 32));
                break;
            case >= 0x0410 and <= 0x042F: // А–Я
                sb.Append((char)(v + 0x20));
                break;
            case >= 0x0430 and <= 0x044F: // а–я
                sb.Append((char)v);
                break;
            case 0x0401 or 0x0451: // Ё, ё
                sb.Append('е');
                break;
            // İ folds to i plus a combining dot above: two chars.
            case 0x0130: // İ
                sb.Append("i̇");
                break;
            default:
                if (v < 0x80)
                    sb.Append((char)v);
                else
                    sb.Append(char.ConvertFromUtf32(v).ToLowerInvariant());
                break;
        }
    }

    private static string Text(int[] u, int a, int b)
    {
        var sb = new StringBuilder(b - a);
        for (int i = a; i < b; i++) sb.Append(char.ConvertFromUtf32(u[i]));
        return sb.ToString();
    }

    public static List<NumTok> Lex(string s)
    {
        var u = Chars.Scalars(s);                      // scalar view
        var out_ = new List<NumTok>(u.Length / 3 + 1);
        int i = 0;
        while (i < u.Length)
        {
            int c = u[i];

            // пробел — всегда отдельный токен
            if (IsSpaceScalar(c)
                // Пробел разряда между цифрами пробельным токеном не становится.
                && !(IsGroupSpace(c) && i > 0 && IsDigit(u[i - 1]) && GroupFollows(u, i + 1)))
            {
                int j = i; bool newline = false;
                // The whole run becomes one token, e.g. two spaces, a newline and a tab. Only LF,
                // CR, U+2028 and U+2029 set Newline.
                while (j < u.Length && IsSpaceScalar(u[j]))
                {
                    if (u[j] is 0x0A or 0x0D or 0x2028 or 0x2029) newline = true;
                    j++;
                }
                string t = Text(u, i, j);
                out_.Add(new NumTok { Kind = NumTokKind.Space, Text = t, Key = t, Newline = newline });
                i = j;
                continue;
            }

            if (IsWordScalar(c))
            {
                // Each step accepts u[j] only if it is a word scalar or a permitted joiner. Since
                // u[j-1] was always already accepted, doubled joiners such as "a--b" stop at the
                // first one.
                int j = i + 1;
                while (j < u.Length)
                {
                    int v = u[j];
                    if (IsWordScalar(v)) { j++; continue; }
                    // апостроф, дефис, неразрывный дефис и ’ — внутри слова между двумя словными символами
                    if (j + 1 < u.Length && IsWordScalar(u[j - 1]) && IsWordScalar(u[j + 1])
                        && v is 0x0027 or 0x002D or 0x2011 or 0x2019) { j++; continue; }        // клитика/дефис/неразр.дефис/U+2019
                    // запятая, точка и двоеточие — внутри слова только между цифрами
                    if (j + 1 < u.Length && v is 0x002C or 0x002E or 0x003A
                        && IsDigit(u[j - 1]) && IsDigit(u[j + 1])) { j++; continue; }
                    // пробел разряда
                    if (IsGroupSpace(v) && IsDigit(u[j - 1]) && GroupFollows(u, j + 1)) { j++; continue; }
                    break;
                }
                string txt = Text(u, i, j);
                var key = new StringBuilder(j - i);
                for (int k = i; k < j; k++) FoldScalar(u[k], key);
                var t = new NumTok { Kind = NumTokKind.Word, Text = txt, Key = key.ToString() };
                bool plain = true;
                for (int k = i; k < j; k++)
                {
                    int v = u[k];
                    if (IsCyrillic(v)) t.Cyrillic = true;
                    if ((v is >= 'a' and <= 'z') || (v is >= 'A' and <= 'Z')) t.Latin = true;
                    // Joiners enter only between word scalars, so a plain token starts and ends
                    // with an ASCII digit. Non-ASCII digits, apostrophes or hyphens leave it a
                    // Word.
                    bool g = IsDigit(v) || v is 0x002C or 0x002E or 0x003A or 0x202F or 0x00A0 or 0x2009;
                    if (!g) plain = false;
                }
                // кириллица перекрывает латиницу
                if (t.Cyrillic) t.Latin = false;
                if (plain) { t.Kind = NumTokKind.Num; t.Key = txt; }
                // регистр первой буквы любого алфавита
                for (int k = i; k < j; k++)
                    if (Chars.IsAlphabetic(u[k]))
                    { t.Cap = Chars.IsUppercaseScalar(u[k]); break; }
                out_.Add(t);
                i = j;
            }
            else
            {
                // A surrogate pair stays one Punct token.
                string t = char.ConvertFromUtf32(c);  // каждый не-пробел/не-слово — отдельный токен
                out_.Add(new NumTok { Kind = NumTokKind.Punct, Text = t, Key = t });
                i++;
            }
        }
        return out_;
    }

    private static bool GroupFollows(int[] u, int i)
    {
        // True only when three ASCII digits start at i and are followed by the end or a non-word
        // scalar. After "12", a group space before "345" qualifies; before "3456" or "34" it does
        // not.
        if (i + 3 > u.Length) return false;
        for (int k = i; k < i + 3; k++) if (!IsDigit(u[k])) return false;
        if (i + 3 == u.Length) return true;
        return !IsWordScalar(u[i + 3]);
    }
}
