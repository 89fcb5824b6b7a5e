
namespace Selnerex.Core.Text;

/// <summary>One recognized dictation, its raw engine output and its source.</summary>
/// <param name="Text">Recognized text.</param>
/// <param name="Raw">Engine output before any edit.</param>
/// <param name="Source">Which engine produced the text.</param>
/// <param name="RulesOff">The global rules are skipped for this dictation.</param>
public sealed record Recognized(string Text, string Raw, TextSource Source, bool RulesOff = false);

/// <summary>The finished text of one dictation and how it was produced.</summary>
/// <param name="Text">The text to insert.</param>
/// <param name="Offered">The spoken text before style and snippet edits.</param>
/// <param name="Style">The style applied, else null.</param>
/// <param name="StyleDroppedPeriod">The style conversion removed the final period.</param>
/// <param name="Snippet">The snippet the text resolved to, else null.</param>
/// <param name="SnippetRestored">A snippet was undone and the spoken text restored.</param>
/// <param name="StyleLog">How the style was chosen, for diagnostics.</param>
/// <param name="SnippetLog">How the snippet was matched, for diagnostics.</param>
public sealed record FinishedText(
    string Text,
    string Offered,
    AppCategory? Style,
    bool StyleDroppedPeriod,
    Snippets.Expansion? Snippet,
    bool SnippetRestored,
    string StyleLog,
    string SnippetLog)
{
    /// <summary>The finished text is empty.</summary>
    public bool Empty => Text.Length == 0;
}

/// <summary>
/// One spoken edit, whether it resolved locally or must escalate to the server.
/// </summary>
/// <param name="Text">The edited text.</param>
/// <param name="Kind">Local grammar kind, if matched.</param>
/// <param name="NeedsServer">The server should handle this edit.</param>
/// <param name="Refused">The edit was refused.</param>
/// <param name="Instruction">The spoken edit instruction.</param>
public sealed record EditOutcome(
    string Text,
    EditGrammar.Kind? Kind,
    bool NeedsServer,
    bool Refused,
    string Instruction)
{
    /// <summary>How the edit resolved for diagnostics: grammar kind, refusal, or no match.</summary>
    public string LogKind => Refused
        ? "no instruction"
        : Kind is { } k ? "grammar " + EditGrammar.RawValue(k) : "no grammar match";
}
