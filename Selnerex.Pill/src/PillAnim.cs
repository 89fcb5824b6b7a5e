namespace Selnerex.Pill;

/// <summary>
/// How a <see cref="PillChannel"/> travels to a new target: an eased fade, a spring, or the short
/// colour ease. A null animation snaps.
/// </summary>
internal abstract record PillAnim
{
    private PillAnim() { }

    /// <summary>Runs over <see cref="PillMetrics.FadeIn"/> or <see cref="PillMetrics.FadeOut"/>, eased with <see cref="PillMetrics.Ease"/>.</summary>
    public sealed record Fade(PillFade Kind, double Delay) : PillAnim;

    /// <summary>Rides the spring until it has settled.</summary>
    public sealed record Spring(PillSpring Motion, double Delay = 0) : PillAnim;

    /// <summary>Runs over <see cref="PillMetrics.ColourDuration"/>, eased with <see cref="PillMetrics.ColourEase"/>.</summary>
    public sealed record Colour() : PillAnim;

    public static PillAnim? From(PillSpring? spring) => spring is { } s ? new Spring(s) : null;

    public static PillAnim? From(PillFade? fade) => fade is { } f ? new Fade(f, 0) : null;
}
