namespace Selnerex.Core.Text;

/// <summary>
/// A saved stretch of text that a spoken trigger expands to.
/// </summary>
public sealed record Snippet(string Trigger, string Text);
