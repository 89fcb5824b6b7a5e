/*
 * Describes what a layer shows, either a pill for a state spec or a mic-hover glyph, and gives its
 * size; PillLayer wraps that kind with a fixed id, a leaving flag and an opacity channel.
 */
namespace Selnerex.Pill;

/// <summary>What a layer currently *is*.</summary>
internal abstract record PillLayerKind
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type.
    /// </summary>
    private PillLayerKind() { }

    /// <summary>The pill shown in a given state.</summary>
    public sealed record State(PillSpec Spec) : PillLayerKind();
    /// <summary>The mic-hover glyph.</summary>
    public sealed record Mic(string Label, bool Upright) : PillLayerKind();

    /// <summary>
    /// State layers match on their spec Key alone, so differing widths still match; any two Mic
    /// layers match whatever their label or orientation.
    /// </summary>
    public bool SameKind(PillLayerKind other) => (this, other) switch
    {
        (State a, State b) => a.Spec.Key == b.Spec.Key,
        (Mic, Mic) => true,
        _ => false,
    };

    public PillSize Size => this switch
    {
        State s => new PillSize(s.Spec.Width, PillLayout.Height),
        Mic m => PillGeometry.MicHover(m.Upright),
        _ => PillGeometry.DropSize,
    };
}

internal sealed class PillLayer
{
    public PillLayer(int id, PillLayerKind kind) { Id = id; Kind = kind; }
    public int Id { get; }
    public PillLayerKind Kind { get; set; }
    public bool Leaving { get; set; }
    /// <summary>Starts at 0.</summary>
    public PillChannel Opacity { get; } = new(0, 0.001);

    /// <summary>
    /// Null for Mic layers.
    /// </summary>
    public PillSpec? Spec => (Kind as PillLayerKind.State)?.Spec;
}
