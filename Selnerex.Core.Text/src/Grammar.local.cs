namespace Selnerex.Core.Text;

/// <summary>
/// A named edit instruction the user saved.
/// </summary>
public sealed record SavedInstruction(string Name, string Instruction);

/// <summary>
/// A literal spoken-to-typed replacement.
/// </summary>
public sealed record Replacement(string From, string To);
