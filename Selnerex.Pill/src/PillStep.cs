namespace Selnerex.Pill;

/// <summary>One step of a plan: at At seconds, move the shape to Stage along Spring, with an optional fade, scale and content change.</summary>
public sealed record PillStep(
    double At,
    PillStage Stage,
    PillSpring? Spring,
    double Opacity = 1,
    PillFade? Fade = null,
    // Scale is the shape's own transform, with its own spring.
    double Scale = 1,
    PillSpring? ScaleSpring = null,
    PillStepContent? Content = null) // null keeps the display model unchanged
{
    /// <summary>
    /// Consumers read this instead of Content, so a step without a content change always means
    /// Keep.
    /// </summary>
    public PillStepContent ContentChange => Content ?? PillStepContent.Keep;
}
