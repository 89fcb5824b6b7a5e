/*
 * Holds one cloud dictation pass's inputs and its outcome: text, raw reply or failure, with
 * optional language and timing.
 */
namespace Selnerex.Dictation;

public sealed record CloudRequest(
    IReadOnlyList<string> Languages,
    string Mode,
    string AppName,
    string Before,
    string After,
    string Selection,
    IReadOnlyList<string> Words,
    string Transcript,
    int? BudgetMs = null,
    double Elapsed = 0,
    Guid? OperationId = null,
    string? OperationAccount = null);

public sealed record CloudResult(
    string? Text,
    string? Raw,
    string? Failure,
    string? Language = null,
    bool PolishApplied = false,
    int? Ms = null)
{
    /// <summary>
    /// Needs no failure and some text.
    /// </summary>
    public bool Ok => Failure is null && Text is not null;
}
