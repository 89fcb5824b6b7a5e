namespace Selnerex.Insert;

/// <summary>
/// What was read about the focused field at the press: the app, the text around the caret and the
/// selection, and what the insertion plan decides with (the read's outcome, the UI Automation
/// control type and runtime id). TextSteps.Context turns it into Core.Text's context.
/// </summary>
public sealed record DictationContext
{
    /// <summary>Nothing read: no app, no text, not editable.</summary>
    public static readonly DictationContext Empty = new();

    public string AppName { get; init; } = "";
    /// <summary>The lower-case executable name, as PasteTargets compares it.</summary>
    public string AppId { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public string Selection { get; init; } = "";
    public bool Secure { get; init; }
    public bool Editable { get; init; }
    public bool Multiline { get; init; }
    /// <summary>The UI Automation runtime id of the focused element; null when none was read.</summary>
    public int[]? ElementId { get; init; }
    public uint ProcessId { get; init; }
    public FieldRead Read { get; init; }
    /// <summary>The UI Automation control type id, 0 when unknown.</summary>
    public int Role { get; init; }

    /// <summary>This reading as InsertPlan decides with it.</summary>
    public FieldFacts Facts => new()
    {
        Editable = Editable, Secure = Secure, Read = Read, Role = Role, ElementId = ElementId,
        AppId = AppId, Selection = Selection, Before = Before, After = After,
    };
}
