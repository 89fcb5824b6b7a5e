namespace Selnerex.Pill;

/// What the host wants on screen. A value — the host never imperatively raises or lowers; the effect
/// diffs this against the surface it last rendered.
public readonly record struct PillStage(PillStageKind Kind, double Width = 0) {
    public static readonly PillStage None = new(PillStageKind.None);
    public static readonly PillStage Bar = new(PillStageKind.Bar);
    public static readonly PillStage Hover = new(PillStageKind.Hover);
    public static readonly PillStage Drop = new(PillStageKind.Drop);
    /// <summary>
    /// Only Pill uses Width; the shared statics keep the default 0.
    /// </summary>
    public static PillStage Pill(double width) => new(PillStageKind.Pill, width);

    /// <summary>
    /// Drop and Pill are excluded from rest.
    /// </summary>
    public bool IsRest => Kind is PillStageKind.None or PillStageKind.Bar or PillStageKind.Hover;
}
