using System.Text.RegularExpressions;

namespace Selnerex.Model;

public static partial class WordCount
{
    // Letters, marks, digits and underscores, joined by apostrophes or
    // hyphens ("it's", "x-y", "renée's"). Digits stay words.
    [GeneratedRegex(@"[\p{L}\p{M}\p{N}_]+(?:['’-][\p{L}\p{M}\p{N}_]+)*")]
    private static partial Regex Words();

    /// <summary>
    /// Counts regex matches. For example, "it's 2 x-y" is 3 words.
    /// </summary>
    public static int Of(string text) => Words().Count(text);
}
