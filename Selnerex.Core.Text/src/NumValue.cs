/*
 * Immutable record compared by value: a long value, an int Lo/Hi pair, and six flags.
 */
namespace Selnerex.Core.Text;


internal readonly record struct NumValue(
    long Value, int Lo, int Hi, bool Ordinal, bool Zero, bool Oh, bool Single, bool Weak);
