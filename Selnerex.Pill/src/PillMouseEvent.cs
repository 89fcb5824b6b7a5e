namespace Selnerex.Pill;

/// A mouse event delivered to the host-supplied action closure.
internal abstract record PillMouseEvent {
    /// <summary>
    /// Private so only the nested records below derive, closing the set of events.
    /// </summary>
    private PillMouseEvent() {}

    public sealed record Down(PillPoint At) : PillMouseEvent;
    public sealed record Dragged(PillPoint At) : PillMouseEvent;
    public sealed record Up(PillPoint At) : PillMouseEvent;
    public sealed record Moved : PillMouseEvent;
    public sealed record RightClick(PillPoint At) : PillMouseEvent;
}
