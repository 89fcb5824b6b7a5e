using System.Globalization;

namespace Selnerex.Core.Text;

/// <summary>The number rewrites of one dictation, summed over its passes with the time they took,
/// for the log.</summary>
public sealed class NumberTally
{
    public NumberRules.Tally Counts { get; } = new();
    public double Milliseconds { get; private set; }

    public void Add(NumberRules.Tally tally, double ms)
    {
        Counts.Add(tally);
        Milliseconds += ms;
    }

    /// <summary>For example "numbers (number 2, email 1; 3 ms)", or null when nothing was
    /// rewritten.</summary>
    public string? LogText => Counts.LogText is { } counts
        ? string.Create(CultureInfo.InvariantCulture, $"numbers ({counts}; {Milliseconds:0} ms)")
        : null;
}
