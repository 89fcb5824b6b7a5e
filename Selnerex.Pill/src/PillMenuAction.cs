/*
 * Defines the closed set of pill menu choices; Microphone carries an optional device id, and the
 * other cases carry no data.
 */
namespace Selnerex.Pill;
public abstract record PillMenuAction
{
    /// <summary>
    /// A private constructor lets only the nested records derive, so a switch over them can cover
    /// every case.
    /// </summary>
    private PillMenuAction() { }

    public sealed record Microphone(string? Id) : PillMenuAction;
    public sealed record HideForAnHour() : PillMenuAction;
    public sealed record ResetSpot() : PillMenuAction;
    public sealed record OpenSettings() : PillMenuAction;
    public sealed record PasteLast() : PillMenuAction;
    public sealed record CopyLast() : PillMenuAction;
    public sealed record ReplaceAsSaid() : PillMenuAction;
}
