namespace Selnerex.Speech;

/// <summary>
/// Lifecycle logging for the local engine. Wired once by the host to its log.
/// </summary>
public static class SpeechLog
{
    public static Action<string>? Sink { get; set; }

    internal static void Write(string line)
    {
        try
        {
            // A throwing sink is swallowed so logging can never fail the caller.
            Sink?.Invoke(line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Negative spans clamp to 0.
    /// </summary>
    internal static int Ms(TimeSpan span) => (int)Math.Round(Math.Max(0, span.TotalMilliseconds));

    internal static int Ms(double seconds) => (int)Math.Round(Math.Max(0, seconds) * 1000);
}
