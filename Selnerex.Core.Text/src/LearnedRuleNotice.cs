using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Core.Text;

// What we tell the person when we learn a rule.
//
// A rule that only ever becomes visible by biting someone is not really
// "kept away". This states, once, what a newly learned rule does.
public static class LearnedRuleNotice
{
    // A character count; the line has to fit while speaking.
    public const int MaxCharacters = 28;

    // The short line shown while dictating. At most this many characters of
    // the source side are counted before the target side is shortened.
    public const int MinFrom = 6;
    public const string Arrow = " → ";

    // Only a rule admitted now, present after, absent before and not already
    // announced.
    public static Replacement? Added(
        Replacement? admitted,
        IReadOnlyList<Replacement> before,
        IReadOnlyList<Replacement> after,
        IReadOnlySet<Replacement> announced) =>
        admitted is not null &&
        after.Contains(admitted) &&
        !before.Contains(admitted) &&
        !announced.Contains(admitted)
            ? admitted
            : null;

    public static string Text(Replacement rule)
    {
        var (from, to) = (Chars.Trim(rule.From), Chars.Trim(rule.To));
        // With the three-character arrow, 25 of the 28 characters are left for both sides
        // together.
        var fits = MaxCharacters - Chars.Count(Arrow);
        if (Chars.Count(from) + Chars.Count(to) <= fits)
            return from + Arrow + to;

        // Both sides or neither; a line of only one of them says less than
        // nothing. The target side leaves room for up to MinFrom characters
        // of the source side.
        var tail = Shorten(to, fits - Math.Min(Chars.Count(from), MinFrom));
        // The source side gets whatever the shortened target leaves, which can be more than
        // MinFrom. With two 20-character sides, the target becomes 18 plus "…" (19) and the source
        // 5 plus "…" (6), so the line is 28 with the arrow.
        var head = Shorten(from, fits - Chars.Count(tail));
        return head + Arrow + tail;
    }

    public static string Shorten(string s, int limit)
    {
        // A limit of one or less returns s whole, since no prefix fits beside the ellipsis.
        if (Chars.Count(s) <= limit || limit <= 1)
            return s;
        // limit − 1 characters plus "…" make exactly limit; trimming trailing spaces can only
        // shorten it.
        return Chars.TrimSpaces(Chars.Prefix(s, limit - 1)) + "…";
    }
}
