namespace Selnerex.Core.Text;

/// <summary>The term respellings of one dictation, summed over its passes, for the log.</summary>
public sealed class TermTally
{
    public TermSpelling.Tally Counts { get; } = new();

    /// <summary>For example "terms (alias 1, devoice 2)", or null when nothing was respelled.</summary>
    public string? LogText => Counts.LogText is { } counts ? $"terms ({counts})" : null;
}
