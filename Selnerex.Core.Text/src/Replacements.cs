/*
 * Rewrites text with user replacement rules. Rules are trimmed, deduplicated ignoring case and
 * sorted longest first. They are then joined into one alternation for scanning, plus one
 * \G-anchored regex per rule for retries. The scan runs left to right and skips matches that begin
 * inside inline code, links, hosts or email addresses; a match that reaches partway into one falls
 * back to a shorter rule. An empty target also removes one neighbouring space.
 */
using System.Text.RegularExpressions;

namespace Selnerex.Core.Text;

public static class Replacements
{
    private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    internal const string Space = @"[\t\n\f\r\p{Z}]", NotSpace = @"[^\t\n\f\r\p{Z}]";
    private static readonly Regex ProtectedSpans = BuildProtectedSpans();

    public static string Apply(IReadOnlyList<Replacement> rules, string text)
    {
        if (text.Length == 0) return text;
        var seen = new HashSet<string>();
        // Of rules that differ only in case, the first listed is kept. Longer phrases come first,
        // so the alternation, which takes the first branch that matches at a position, prefers
        // "new york city" over "new york".
        var active = rules.Select(r => r with { From = Chars.Trim(r.From) })
            .Where(r => r.From.Length > 0 && seen.Add(Chars.Lower(r.From)))
            .OrderByDescending(r => Chars.Count(r.From)).ToList();
        if (active.Count == 0) return text;
        var patterns = active.Select(r => Pattern(r.From)).ToList();
        Regex combined;
        Regex[] anchored;
        try
        {
            // Pattern adds only non-capturing lookarounds, so group k+1 of the combined regex is
            // active[k], which GroupOf relies on. If construction throws, the text comes back
            // unchanged.
            combined = new Regex(string.Join("|", patterns.Select(p => "(" + p + ")")), Options);
            anchored = patterns.Select(p => new Regex(@"\G(?:" + p + ")", Options)).ToArray();
        }
        catch (ArgumentException) { return text; }
        var output = "";
        var emitted = 0;
        // Spans are taken from the original text in ascending order, and match starts never move
        // back, so next only ever advances.
        var skip = ProtectedSpans.Matches(text).Select(m => (Start: m.Index, Upper: m.Index + m.Length)).ToList();
        var next = 0;
        var pos = 0;
        while (pos < text.Length && combined.Match(text, pos) is { Success: true } start)
        {
            var caret = start.Index;
            while (next < skip.Count && skip[next].Upper <= caret) next++;
            // A match that begins inside a span resumes scanning at the span's end.
            if (next < skip.Count && skip[next].Start < caret)
            {
                pos = skip[next].Upper;
                continue;
            }
            // A match that runs into a protected span falls back to the
            // longest rule at the same start that ends before that span.
            (int Group, int Index, int Length)? chosen = (GroupOf(start, active.Count), start.Index, start.Length);
            var index = next;
            // Only partial overlap triggers the fallback: a match covering a whole span is kept.
            // After a fallback the check restarts from next, because the shorter match must be
            // tested against every span again.
            while (index < skip.Count && chosen is { } current)
            {
                if (skip[index].Start >= current.Index + current.Length) break;
                if (current.Index + current.Length < skip[index].Upper)
                {
                    chosen = AnchoredWithin(anchored, text, caret, skip[index].Start);
                    index = next;
                }
                else index++;
            }
            if (chosen is not { } selected)
            {
                // No rule fits before the span, so the scan moves on by one character.
                pos = caret + 1;
                continue;
            }
            pos = selected.Length + selected.Index;
            if (selected.Group >= 0)
            {
                var upper = selected.Index;
                var count = selected.Length;
                if (upper >= emitted)
                {
                    var special = active[selected.Group];
                    var target = special.To;
                    // With rule "um" to "", "a um b" drops the following space and gives "a b",
                    // while "a um." drops the preceding space and gives "a.". IsSpace excludes
                    // line breaks.
                    if (target.Length == 0)
                    {
                        var left = upper == 0;
                        var wasSeparated = upper > 0 && IsSpace(text[upper - 1]);
                        var rightCaret = upper + count;
                        if ((left || wasSeparated) && rightCaret < text.Length && IsSpace(text[rightCaret]))
                            count += 1;
                        else if (wasSeparated && (rightCaret == text.Length || !IsWordUnit(text, rightCaret)))
                        {
                            upper -= 1;
                            count += 1;
                        }
                    }
                    else
                    {
                        // A capitalized match of a lowercase rule capitalizes
                        // a lowercase target.
                        var actual = Chars.First(text.Substring(upper, count));
                        if (actual is not null && Chars.IsUpper(actual))
                        {
                            var configured = Chars.First(special.From);
                            if (configured is not null && !Chars.IsUpper(configured))
                            {
                                var head = Chars.First(target);
                                // The capital carries over only to a multi-word or all-lowercase
                                // target, so "btw" to "by the way" turns "Btw" into "By the way",
                                // but a "kHz" target stays "kHz".
                                if (head is not null && Chars.IsLower(head) && (Chars.Of(target).Any(Chars.IsWhitespace) || target == Chars.Lower(target)))
                                    target = Chars.Upper(head) + target[head.Length..];
                            }
                        }
                    }
                    // Checked again because a deletion may have moved upper back into text the
                    // previous replacement consumed; that match is then left as it is.
                    if (upper >= emitted)
                    {
                        output += text[emitted..upper];
                        output += target;
                        emitted = upper + count;
                    }
                }
            }
        }
        return output + text[emitted..];
    }

    private static int GroupOf(Match m, int count)
    {
        for (var k = 0; k < count; k++)
            if (m.Groups[k + 1].Success) return k;
        return -1;
    }

    private static (int Group, int Index, int Length)? AnchoredWithin(Regex[] anchored, string text, int start, int limit)
    {
        // `\G` pins each pattern to the start; rules are ordered longest
        // first, so the first hit that ends before the limit wins.
        for (var k = 0; k < anchored.Length; k++)
        {
            var m = anchored[k].Match(text, start);
            if (m.Success && m.Index == start && m.Index + m.Length <= limit)
                return (k, m.Index, m.Length);
        }
        return null;
    }

    /// <summary>
    /// Inline code is a backtick run closed by a run of the same length on the same line. The other
    /// spans must follow a non-word character: an email address with optional mailto:, a scheme
    /// URL, or a dotted host whose last label has at least two letters, with optional port and
    /// path.
    /// </summary>
    private static Regex BuildProtectedSpans()
    {
        const string localPart = @"[\p{L}\p{N}_+%-][\p{L}\p{N}_+%'-]*(?:\.[\p{L}\p{N}_+%'-]+)*";
        const string domain = @"[\p{L}\p{N}_-]+(?:\.[\p{L}\p{N}_-]+)*";
        var url = @"[a-z][a-z0-9+.\-]*://(?:[^\t\n\f\r\p{Z}/@<>()]+@)?(?:\[[a-f0-9:.]+\]|" + domain + @"|(?=/))";
        var host = "(?:" + url + @"|(?:[\p{L}\p{N}_-]+\.)+[\p{L}]{2,})";
        var email = @"(?:mailto:)?" + localPart + "@" + domain;
        var path = @"(?:[^\t\n\f\r\p{Z}<>()\[\]{}""`«»“”‘’…]|\([^()\t\n\f\r\p{Z}]*\)|\[[^\[\]\t\n\f\r\p{Z}]*\])*";
        // The lookbehind makes the path give back any trailing .,;:!?' so that sentence
        // punctuation after a link stays outside the span.
        var linkPath = @"(?:[/?#]" + path + @"(?<![.,;:!?']))?";
        var protections = @"(?<![\p{L}\p{M}\p{N}_])(?:" + email + "|" + host + @"(?::[0-9]+)?" + linkPath + ")";
        var inlineCode = @"(?<!`)((?>`+))(?!`)[^\r\n]*?(?<!`)\1(?!`)";
        return new Regex(inlineCode + "|" + protections, Options);
    }

    internal static string Pattern(string from)
    {
        // Because words are joined by runs of separator characters, "new york" also matches across
        // a line break. Boundary lookarounds guard only ends that are letters, digits or
        // underscores, so "cat" does not match inside "concat".
        var body = string.Join(Space + "+", Chars.SplitWhitespace(from).Select(Regex.Escape));
        var first = Chars.First(from);
        if (first is not null && (Chars.IsLetter(first) || Chars.IsNumber(first) || first == "_"))
            body = @"(?<![\p{L}\p{M}\p{N}_])" + body;
        var last = Chars.Last(from);
        if (last is not null && (Chars.IsLetter(last) || Chars.IsNumber(last) || last == "_"))
            body += @"(?![\p{L}\p{M}\p{N}_])";
        return body;
    }

    private static bool IsSpace(char u) => u is '\t' or ' ' or '\u00A0';

    private static bool IsWordUnit(string text, int i)
    {
        var u = text[i];
        // Any surrogate, such as half of an emoji, counts as part of a word, so the space before
        // it is kept.
        if (char.IsSurrogate(u)) return true;
        return char.IsLetter(u) || Chars.IsMarkScalar(u) || char.IsNumber(u);
    }
}
