/*
 * Exercises ClipboardKeeper against an in-memory Board. WriteForPaste puts dictated text on the
 * board and returns a ticket, and Restore later tries to put the user's earlier content back.
 * Restore reports Restored when the board still holds the keeper's write, Superseded when a newer
 * paste or an earlier restore has taken over, and UserChanged when something else was written
 * since. A ticket whose board read came with a skip reason does not restore at all.
 */
using Selnerex.Insert;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class ClipboardKeeperTests
{
    /// <summary>A clipboard in memory: every write bumps the sequence, as Windows does.</summary>
    private sealed class Board : IClipboardBoard
    {
        /// <summary>
        /// Text stands for the clipboard's content. Skip is the reason Read reports for not keeping
        /// that content, and the tests set it directly.
        /// </summary>
        public string? Text;
        public string? Skip;
        /// <summary>
        /// The sequence starts at 1 and rises on every Write and Restore. This lets the keeper tell
        /// whether anything touched the board after its own write.
        /// </summary>
        public uint Sequence { get; private set; } = 1;
        public (object? snapshot, string? skipped) Read() => (Text, Skip);
        public bool Write(string text, bool hidden) { Text = text; Sequence++; return true; }
        public bool Restore(object? snapshot) { Text = snapshot as string; Sequence++; return true; }
    }

    [TestMethod]
    public void ThePasteGivesTheUsersClipboardBack()
    {
        var board = new Board { Text = "mine" };
        var keeper = new ClipboardKeeper(board);
        var ticket = keeper.WriteForPaste("dictated")!;
        Assert.AreEqual("dictated", board.Text);
        Assert.AreEqual(ClipboardKeeper.Outcome.Restored, keeper.Restore(ticket));
        Assert.AreEqual("mine", board.Text);
        // A ticket restores only once; asking again reports Superseded and leaves the board alone.
        Assert.AreEqual(ClipboardKeeper.Outcome.Superseded, keeper.Restore(ticket));
    }

    [TestMethod]
    public void TwoPastesInARowGiveBackTheUsersClipboardNotOurText()
    {
        var board = new Board { Text = "mine" };
        var keeper = new ClipboardKeeper(board);
        var first = keeper.WriteForPaste("one")!;
        var second = keeper.WriteForPaste("two")!;
        // The second paste supersedes the first, yet restoring it still gives back "mine" rather
        // than "one". The keeper therefore carries the user's content forward from the first
        // write.
        Assert.AreEqual(ClipboardKeeper.Outcome.Superseded, keeper.Restore(first));
        Assert.AreEqual(ClipboardKeeper.Outcome.Restored, keeper.Restore(second));
        Assert.AreEqual("mine", board.Text);
    }

    /// What a restore put back is marked hidden, so the board reads it as concealed: the next paste
    /// still gives it back, while what another app concealed since is not kept.
    [TestMethod]
    public void WhatARestorePutBackIsGivenBackAgain()
    {
        var board = new Board { Text = "mine" };
        var keeper = new ClipboardKeeper(board);
        keeper.Restore(keeper.WriteForPaste("one")!);
        // From now on the board calls its content concealed. The next paste still restores "mine"
        // because the keeper knows that content is its own restore.
        board.Skip = "concealed";
        Assert.AreEqual(ClipboardKeeper.Outcome.Restored, keeper.Restore(keeper.WriteForPaste("two")!));
        Assert.AreEqual("mine", board.Text);
        // A concealed write by someone else bumps the sequence, so the next ticket does not keep
        // it.
        board.Write("password", true);
        Assert.IsFalse(keeper.WriteForPaste("three")!.Restores);
    }

    [TestMethod]
    public void WhatTheUserCopiedMeanwhileStays()
    {
        var board = new Board();
        var keeper = new ClipboardKeeper(board);
        var ticket = keeper.WriteForPaste("dictated")!;
        board.Write("copied by the user", false);
        // The user's write moved the sequence past the keeper's own, so Restore backs off and the
        // copied text stays.
        Assert.AreEqual(ClipboardKeeper.Outcome.UserChanged, keeper.Restore(ticket));
        Assert.AreEqual("copied by the user", board.Text);
    }

    [TestMethod]
    public void AClipboardThatCannotBeReadIsNotRestored()
    {
        var board = new Board { Text = "mine", Skip = "tooLarge" };
        var ticket = new ClipboardKeeper(board).WriteForPaste("dictated")!;
        Assert.IsFalse(ticket.Restores);
        Assert.AreEqual("tooLarge", ticket.Skip);
    }
}
