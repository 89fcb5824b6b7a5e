namespace Selnerex.Speech;

/// <summary>
/// One decode's answer: the text, the language it settled on when the engine reports one, and the
/// engine's own stats line for the log. Timing is attached by the engine slot after the decode.
/// </summary>
public sealed record LocalTranscript(string Text, string? Language, string? Stats)
{
    public LocalCallTiming? Timing { get; init; }

    /// <summary>
    /// The stats as one log line: line breaks and other control characters become single spaces,
    /// and a blank line is none at all.
    /// </summary>
    public static string? Loggable(string? stats)
    {
        if (string.IsNullOrWhiteSpace(stats)) return null;
        return string.Join(' ', stats.Split(stats.Where(char.IsControl).Distinct().ToArray(),
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
