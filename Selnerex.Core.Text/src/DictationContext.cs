namespace Selnerex.Core.Text;

/// What the dictation is about to land in.
public sealed record DictationContext
{
    public string AppName { get; init; } = "";
    /// <summary>
    /// Unlike the other strings this has no default, so it stays null unless set.
    /// </summary>
    public string BundleID { get; init; }
    /// The text before the cursor.
    public string Before { get; init; } = "";
    /// The text after the cursor. Without this an insertion
    /// in the middle of a sentence is fixed as if it were the whole text.
    public string After { get; init; } = "";
    /// What is selected right now — it is about to be replaced.
    public string Selection { get; init; } = "";
    /// A password or PIN field.
    public bool IsSecure { get; init; }
    /// Whether this is an editable text area.
    public bool IsEditable { get; init; }
    /// A document or a code editor, not a single-line field.
    public bool Multiline { get; init; }
    /// A chat box inside an IDE.
    public bool IdeChat { get; init; }
    /// File names of the open IDE windows.
    public IReadOnlyList<string> FileNames { get; init; } = Array.Empty<string>();
    /// Names taken from the visible screen text.
    public IReadOnlyList<string> VisibleNames { get; init; } = Array.Empty<string>();
    /// Identifies the project the active window belongs to.
    public int? ProjectScopeID { get; init; }
}
