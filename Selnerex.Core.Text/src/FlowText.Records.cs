/*
 * Declares the small records that FlowText passes between its steps, such as filler and command
 * phrases, index spans, signals and sentence cuts, plus one test for bare keys.
 */
using System.Linq;

namespace Selnerex.Core.Text;

internal sealed partial class FlowText
{
    /// <summary>
    /// Joined is built once at construction by joining Words with single spaces, so ["you", "know"]
    /// gives "you know".
    /// </summary>
    internal sealed record Filler(string[] Words, FillerKind Kind) { public readonly string Joined = string.Join(" ", Words); }
    internal sealed record Command(string[] Words, ActionKind Kind, Gender Gender,
                                  string Value = "", int Lines = 0,
                                  bool NeedsMore = false, bool Request = false);

    /// <summary>
    /// True when every character of the key at index passes Chars.IsNumber, or when Chars.Count
    /// gives one for the key, the key is all ASCII and it is neither "i" nor "a". So "7" and "x"
    /// pass, but "a" does not.
    /// </summary>
    private bool IsBareToken(int index) { return Chars.Of(t[index].Key).All(Chars.IsNumber) || (Chars.Count(t[index].Key) == 1 && t[index].Key != "i" && t[index].Key != "a" && t[index].Key.All(c => c < 128)); }

    internal readonly record struct Span(int Lo, int Hi, int First);
    internal readonly record struct Range(int Lo, int Hi);

    internal readonly record struct Signal(int Lo, int Hi, bool Strong, bool SameThing, bool Comparative);

    internal sealed record SignalUnitEntry(string[] Words, SignalKind Kind);

    internal readonly record struct Cut(int Lo, int Hi, bool Capital, (int, int)? Keep);

    internal readonly partial record struct SentenceFlags(int Lo, int Hi, bool Quote, bool Question);

    /// <summary>The words that MatchesRuns matches a pattern against.</summary>
    private struct MatchedWords { public string[] Words; }
}
