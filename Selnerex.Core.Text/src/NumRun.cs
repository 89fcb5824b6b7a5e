/*
 * Holds a list of number components with a flag and an optional hyphen range.
 */
namespace Selnerex.Core.Text;


internal sealed class NumRun(
    List<NumComp> comps, bool en, ValueTuple<long, long>? hyphenRange = null)
{
    public List<NumComp> Comps { get; } = comps;
    public bool En { get; } = en;
    public ValueTuple<long, long>? HyphenRange { get; } = hyphenRange;

    /// <summary>
    /// Start and End read the first and last component's Tok, so they throw if Comps is empty.
    /// </summary>
    public int Start => Comps[0].Tok;
    public int End => Comps[^1].Tok;
}
