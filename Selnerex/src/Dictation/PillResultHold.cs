using Selnerex.Pill;

namespace Selnerex.Dictation;

// How long a result stays on the pill before it hides itself.
public sealed class PillResultHold(Action<TimeSpan, Action> after, Action hide)
{
    public const double DefaultSeconds = 2.0;
    public static double Seconds(PillStateKind kind) => kind switch
    {
        PillStateKind.Limit => 1.1,
        PillStateKind.Inserted => 2.4,
        PillStateKind.Copied => 1.8,
        PillStateKind.Refused => 2.4,
        PillStateKind.Offline => 2.4,
        PillStateKind.Silence => 3.0,
        PillStateKind.Cancelled => 2.4,
        _ => 2.0,
    };

    // Two quick dictations reset this to the second; the old timer
    // had to see that and do nothing.

    int generation;
    public void Shown(PillState state)
    {
        // Every Shown moves the generation on, even for a state that is not transient, so it also
        // cancels a pending hide.
        var mine = ++generation;
        if (!state.IsTransient) return;
        after(TimeSpan.FromSeconds(Seconds(state.Kind)), () =>
        {
            // If Shown ran at generation 1 and again at 2, the first timer sees 1, not 2, and does
            // nothing.
            if (mine != generation) return;
            generation++;
            hide();
        });
    }

    public void Hidden() => generation++;
}
