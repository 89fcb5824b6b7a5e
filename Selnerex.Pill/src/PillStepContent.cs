namespace Selnerex.Pill;


/// <summary>
/// What one step does with the pill's content: keep it, send it out, or
/// show a state or the hover after a delay.
/// </summary>
public abstract record PillStepContent
{
    /// <summary>
    /// The private constructor keeps the set of step kinds closed to the nested records below.
    /// </summary>
    private PillStepContent()
    {
    }

    public sealed record State(double Delay) : PillStepContent;

    public sealed record Hover(double Delay) : PillStepContent;

    public sealed record KeepContent : PillStepContent;

    public sealed record OutContent : PillStepContent;

    /// <summary>
    /// Shared instances for the two kinds with no data. Records compare by value, so any
    /// KeepContent equals Keep.
    /// </summary>
    public static readonly PillStepContent Keep = new KeepContent();
    public static readonly PillStepContent Out = new OutContent();
}
