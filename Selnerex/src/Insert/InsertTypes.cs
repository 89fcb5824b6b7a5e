namespace Selnerex.Insert;

/// <summary>How the reading of the focused field went.</summary>
public enum FieldRead { Ok, Own, Timeout, RpcFailure }

/// <summary>Whether the focused field takes text, as far as the reading tells.</summary>
public enum Editability { Editable, NotEditable, Unknown }

/// <summary>The focus now against the focus captured before the paste.</summary>
public enum FocusVerdict { Same, Unknown, Changed }

/// <summary>What rule 5 may dispatch at.</summary>
public enum FitAt { None, Now, KeyDown }

public enum InsertAction { Refuse, CopyOnly, Paste, PasteKnownApp, PasteAndKeep }

/// <summary>The action chosen, and why (empty for a plain paste).</summary>
public sealed record InsertDecision(InsertAction Action, string Reason);

/// <summary>What InsertPlan.Environment read once around the paste.</summary>
public sealed record InsertEnvironment(bool SameWindow, FocusVerdict Focus, bool OriginalCaret,
    bool SecureNow, bool Hung);

/// <summary>The facts of one reading of the focused field that InsertPlan decides with.</summary>
public sealed record FieldFacts
{
    public bool Editable { get; init; }
    public bool Secure { get; init; }
    public FieldRead Read { get; init; }
    /// <summary>The UI Automation control type id, 0 when unknown.</summary>
    public int Role { get; init; }
    public int[]? ElementId { get; init; }
    public string AppId { get; init; } = "";
    public string Selection { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
}

/// <summary>
/// The clipboard as ClipboardKeeper uses it. Sequence changes on every write; Read gives an
/// opaque snapshot, or a reason it cannot be given back.
/// </summary>
public interface IClipboardBoard
{
    uint Sequence { get; }
    (object? snapshot, string? skipped) Read();
    bool Write(string text, bool hidden);
    bool Restore(object? snapshot);
}
