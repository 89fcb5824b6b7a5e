namespace Selnerex.Pill;

/// <summary>What the undo strip offers after a completed dictation was discarded or handed off
/// verbatim.</summary>
public abstract record UndoPill {
    /// <summary>
    /// Private, so the three nested records are the only cases.
    /// </summary>
    private UndoPill() { }

    public sealed record Refused(bool IsAsSaid, UndoRefusal Why) : UndoPill;

    public sealed record Deleted : UndoPill;

    public sealed record AsSaid : UndoPill;
}
