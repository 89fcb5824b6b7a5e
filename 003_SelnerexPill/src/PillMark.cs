namespace Selnerex.Pill;

// PillMark as Models.cs holds it: Models.cs stays out of the build, since its other types repeat
// older forms of PillTypes.cs, PillPoint.cs, PillMath.cs, PillGeometry.2.cs, PillStage.cs and
// PillShapeTarget.cs.

/// <summary>The glyph a pill shows beside its content.</summary>
public abstract record PillMark
{
    /// <summary>
    /// A private constructor means only the nested records can derive, which closes the set of
    /// marks.
    /// </summary>
    private PillMark()
    {
    }

    public sealed record Bars : PillMark;
    public sealed record Dots : PillMark;
    public sealed record Check : PillMark;
    public sealed record Recording : PillMark;
    public sealed record Symbol(PillSymbol Glyph, PillTone Tone) : PillMark;
}
