namespace Selnerex.Pill;

/// Where a stage's content sits within the slab, per axis. All the built-in stages centre on both
/// axes (bar left · **title** · heard right; hover left · status right; quote top-block/bottom-bar);
/// Leading/Bottom exist only for custom stages and are unreachable on the built-ins.
public readonly record struct PillContentAlign(
    PillContentAlign.H Horizontal, PillContentAlign.V Vertical)
{
    /// <summary>
    /// Default for all built-in stages; other combinations only matter for custom stages.
    /// </summary>
    public static readonly PillContentAlign Centered = new(H.Center, V.Center);

    public enum H { Leading, Center, Trailing }
    public enum V { Top, Center, Bottom }
}
