using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace Selnerex.Cloud;

/// <summary>
/// Invite codes: SD-XXXXXX over the 32-symbol alphabet.
/// </summary>
public static partial class Referrals
{
    /// <summary>
    /// 32 symbols; I, O, 0 and 1 are left out.
    /// </summary>
    public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const string DeepLinkPrefix = "selnerex://referral";

    /// <summary>Upper-cases, adds the missing prefix, validates.</summary>
    public static string? Code(string raw)
    {
        // Example: " k7m9pq " and "sd-k7m9pq" both give "SD-K7M9PQ". "SD-" alone has an empty tail
        // and gives null.
        var candidate = raw.Trim().ToUpperInvariant();
        if (!candidate.StartsWith("SD-", StringComparison.Ordinal)) candidate = "SD-" + candidate;
        var tail = candidate.AsSpan(3);
        if (tail.Length != 6) return null;
        foreach (var c in tail)
            if (!CodeAlphabet.Contains(c)) return null;
        return candidate;
    }

    /// <summary>(handled, code): handled when the link is a referral link; code is null when missing or invalid.</summary>
    public static (bool Handled, string? Code) DeepLink(string raw)
    {
        // The prefix match ignores case. The next char must be '/', '?', '#' or nothing, so a
        // longer word after the prefix is not handled.
        if (raw.Length > 200 || !raw.StartsWith(DeepLinkPrefix, StringComparison.OrdinalIgnoreCase))
            return (false, null);
        var afterScheme = raw[DeepLinkPrefix.Length..];
        if (afterScheme.Length != 0 && afterScheme[0] is not ('/' or '?' or '#')) return (false, null);
        // Without a fragment the link is still handled, with no code. Example: the prefix plus
        // "#sd-k7m9pq" gives (true, "SD-K7M9PQ").
        var fragment = afterScheme.IndexOf('#');
        if (fragment < 0) return (true, null);
        string? extracted;
        // A decode failure becomes an empty code, which Code rejects.
        try { extracted = Uri.UnescapeDataString(afterScheme[(fragment + 1)..]); }
        catch (UriFormatException) { extracted = ""; }
        return (true, Code(extracted));
    }

    public static bool IsInviteLink(string raw)
    {
        // The scheme test is case-sensitive, so "HTTPS:" is rejected. Whitespace and control chars
        // fail before parsing.
        if (raw.Length is > 300 or 0) return false;
        if (!raw.StartsWith("https:", StringComparison.Ordinal)) return false;
        if (raw.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) return false;
        return Uri.TryCreate(raw, UriKind.Absolute, out var url)
            && url.Host.Length > 0
            && url.UserInfo.Length == 0;
    }

    /// <summary>One regex over the raw string.</summary>
    [GeneratedRegex(@"^[^\s@<>()\[\],;:""\\\p{Cc}]+@[^\s@<>()\[\],;:""\\.\p{Cc}]+(\.[^\s@<>()\[\],;:""\\.\p{Cc}]+)+$")]
    private static partial Regex EmailPattern();

    public static bool IsEmailAddress(string raw) =>
        raw.Length > 0 && new StringInfo(raw).LengthInTextElements <= 254 && EmailPattern().IsMatch(raw);
}

/// <summary>
/// Account-link arguments: the 6-digit line key in any separator form, and the display name
/// (one bound for every caller, so a custom client cannot wedge the account list with a megabyte name).
/// </summary>
public static class AccountArgs
{
    public const int MaxNameLength = 60;

    /// <summary>Exactly six digits after stripping dashes and whitespace; null for anything else.</summary>
    public static string? SignInCode(string raw)
    {
        // Example: "123-456" and "12 34 56" both give "123456". IsAsciiDigit rejects digits from
        // other scripts.
        var digits = new string(raw.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        return digits.Length == 6 && digits.All(char.IsAsciiDigit) ? digits : null;
    }

    /// <summary>
    /// The shared bound for a display name: trims, and accepts null (nothing to say), empty
    /// (after trimming), or at most 60 characters without control codes or line separators.
    /// False means the caller should stop and show its own message; on true, Value taken as
    /// the caller may use it.
    /// </summary>
    public static (string? Value, bool Ok) CleanName(string? raw)
    {
        if (raw == null) return (null, true);
        var trimmed = raw.Trim();
        if (trimmed.Length == 0) return (null, true);
        // 60 is counted in text elements, so a name of combining sequences may run past 60 chars.
        // The length is checked before the category scan.
        if (new StringInfo(trimmed).LengthInTextElements > MaxNameLength) return (null, false);
        foreach (var rune in trimmed.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.Control or UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator)
                return (null, false);
        }
        return (trimmed, true);
    }
}
