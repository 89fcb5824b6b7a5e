/*
 * Carries one local recognition's text, no-speech flag and optional language.
 */
namespace Selnerex.Dictation;

public sealed record LocalResult(string Text, bool NoSpeech, string? Language);
