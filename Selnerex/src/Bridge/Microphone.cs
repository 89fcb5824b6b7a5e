namespace Selnerex.Bridge;

// A capturing device by its Windows endpoint id and its display name.
public sealed record Microphone(string Id, string Name);
