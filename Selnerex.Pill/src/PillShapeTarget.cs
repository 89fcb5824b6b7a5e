namespace Selnerex.Pill;

/// Where the open slab should come to rest: the volatile bit of a Pill stage. The stage says what to
/// show and at which preferred width; this names the egg the dismissal spring shrinks the slab into.
/// Computed by the module from that stage's own layout, so the geometry never rides on the host.
public readonly record struct PillShapeTarget(PillRect Frame) {
    /// <summary>
    /// Half the shorter side; a 120×40 frame gives a radius of 20.
    /// </summary>
    public double Radius => Math.Min(Frame.Width, Frame.Height) / 2;
}
