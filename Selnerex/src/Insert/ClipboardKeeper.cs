namespace Selnerex.Insert;

/// <summary>
/// The paste, and the clipboard behind it. What the insert was put there for is
/// only safe to take back once its recipient has had time to read it (rule 5),
/// and only if nothing has landed there since (rule 7).
/// </summary>
public sealed class ClipboardKeeper
{
    private IClipboardBoard board;
    private (uint Ours, object? Prior)? pending;

    public ClipboardKeeper(IClipboardBoard board)
    {
        this.board = board;
    }

    /// <summary>
    /// What a write left on the board, for <see cref="Restore"/>. Carries no
    /// live handle, so a ticket stays valid however long the timer runs
    /// (rule 17.3).
    /// </summary>
    public sealed record Ticket(uint Ours, bool Restores, string? Skip = null);

    /// <summary>
    /// Reads what is there to give it back, then writes the text. A clipboard
    /// that cannot be read back is not restored.
    /// </summary>
    public Ticket? WriteForPaste(string text)
    {
        object? prior = null;
        string? skip = null;
        uint preWrite = board.Sequence;
        // If the sequence still equals our last write or restore, reading now would capture our own
        // text, or the user's clipboard as put back (marked hidden, so read as concealed). The held
        // prior keeps the user's clipboard instead.
        if (pending is { } held && held.Ours == preWrite)
        {
            // A paste still in flight, or one just given back, holds the board:
            // what it gives back is the user's clipboard, not our text.
            prior = held.Prior;
        }
        else
        {
            (prior, skip) = board.Read();
        }

        // A board that gave a skip reason cannot be given back, so this write does not restore.
        bool restores = skip is null;
        // A failed write returns no ticket and leaves any pending restore as it was.
        if (!board.Write(text, restores))
        {
            return null;
        }

        // The sequence after the write identifies our contents.
        uint ours = board.Sequence;

        // Only a paste that restores leaves anything pending.
        pending = restores ? (ours, prior) : null;
        return new Ticket(ours, restores, skip);
    }

    /// <summary>Writes text for an action that does not restore (copy, edit).</summary>
    public bool WritePlain(string text)
    {
        if (!board.Write(text, false))
        {
            return false;
        }

        // A plain write drops the pending restore. The earlier paste's Restore then reports
        // Superseded.
        pending = null;
        return true;
    }

    public enum Outcome { Restored, Cleared, UserChanged, Superseded }

    /// <summary>
    /// The deferred restore. Compares the sequence number, never the formats
    /// (rule 7).
    /// </summary>
    public Outcome Restore(Ticket ticket)
    {
        // A newer write has been this board's contents since; restoring the
        // older value, or restoring to nothing, would take away what the user
        // just copied.
        if (pending is not { } held || held.Ours != ticket.Ours)
        {
            return Outcome.Superseded;
        }

        // Pending is cleared before the sequence check, so a user change also ends it, and a
        // repeat Restore with this ticket reports Superseded.
        pending = null;
        if (board.Sequence != ticket.Ours)
        {
            return Outcome.UserChanged;
        }

        board.Restore(held.Prior);
        // What went back stays held under its new sequence, for the next paste to give back again.
        pending = (board.Sequence, held.Prior);
        // A null prior means the clipboard had nothing to give back, so restoring it leaves the
        // clipboard empty.
        return held.Prior is null ? Outcome.Cleared : Outcome.Restored;
    }
}
