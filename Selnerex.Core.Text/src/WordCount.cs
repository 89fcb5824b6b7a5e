namespace Selnerex.Core.Text;

/// <summary>
/// How many words are in some text — what Selnerex shows as the datapoint of how it is typed
/// with your voice.
///
/// A word is a maximal run of letters and digits, keeping an apostrophe or a hyphen when it
/// sits between two of them: `it's`, `well-known`. That covers apostrophes written two ways —
/// `don't` and `don’t` count as one word, not two — while `5 - 2` and `2 - 2` count as two
/// numbers. `-5` counts once, the hyphen being a minus sign rather than a joiner.
///
/// One definition for both the number and the list that shows the words: they cannot disagree
/// about where a word begins.
///
/// The apostrophe covers the U+2019 alternative in addition.
/// </summary>
public static class WordCount
{
    /// <summary>
    /// Start and Length are UTF-16 offsets. A single joiner between two word scalars keeps a run
    /// going, while `a--b` splits in two and a trailing `well-` ends before its hyphen.
    /// </summary>
    internal static List<(int Start, int Length)> Matches(string text) =>
        IcuScan.Runs(text, IcuScan.IsWordScalar, v =>
            v is '\'' or '-' or '\u2019');

    internal static List<string> Words(string text) =>
        Matches(text).Select(m => text.Substring(m.Start, m.Length)).ToList();

    /// <summary>
    /// Counts the same runs Words lists, and empty text gives zero.
    /// </summary>
    public static int Of(string text) => Matches(text).Count;
}
