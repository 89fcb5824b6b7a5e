/*
 * Immutable value holding an integer, a NumEntry, an optional character and a flag.
 */
namespace Selnerex.Core.Text;

internal readonly record struct NumComp(int Tok, NumEntry Entry, char? Sep, bool En);
