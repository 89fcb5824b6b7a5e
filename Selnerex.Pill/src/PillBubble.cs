namespace Selnerex.Pill;

/// <summary>
/// The bubble shown over a live listening pill: its frame, displayed text, key and slide offset.
/// </summary>
internal sealed record PillBubble(PillRect Frame, string Lead, string Key, PillVector Slide);
