/*
 * One number dictionary entry: a value, a NumCls class and four flags.
 */
namespace Selnerex.Core.Text;

internal readonly record struct NumEntry(
    long Value,
    NumCls Cls,
    bool Ordinal = false,
    bool Bare = false,
    bool Fraction = false,
    bool Weak = false);
