namespace Selnerex.Pill;

/// <summary>
/// The capsule preview shown while a drag hovers, with the `PillChannel` its fading is read from.
/// </summary>
internal sealed class PillGhost
{
    public PillGhost(PillSpot spot, PillShapeTarget target) => (Spot, Target) = (spot, target);
    public PillSpot Spot { get; }
    public PillShapeTarget Target { get; }

    /// <summary>
    /// Built with the same arguments as PillLayer.Opacity, so it also starts at 0.
    /// </summary>
    public PillChannel Hot { get; } = new(0, 0.001);
}
