/*
 * Drives HistoryStore against a real file in a fresh temporary folder, with a fixed clock so every
 * item's age in days is exact. The tests cover newest-first ordering and replacement by id, the
 * Cap on count, retention pruning, and what becomes of queued saves once saving is turned off.
 * They also cover search and paging in List, and moving an unreadable file aside. Writes are
 * queued, so a test flushes before it reads the file or opens a second store on it.
 */
using Selnerex.Model;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class HistoryStoreTests
{
    /// <summary>
    /// Every store uses this instant as its clock, so Item's daysAgo is an exact age: an item 10
    /// days old falls outside "days7", one 2 days old stays.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 5, 10, 12, 0, 0, TimeSpan.Zero);
    private string dir = "";
    private string file = "";
    private readonly List<HistoryStore> stores = [];

    [TestInitialize]
    public void Init()
    {
        dir = Directory.CreateTempSubdirectory("selnerex-history").FullName;
        file = Path.Combine(dir, "history.json");
        // Paths.Root is static, so each test points it at its own folder.
        Paths.Root = dir;
    }

    [TestCleanup]
    public void Cleanup()
    {
        // The queued writes finish before the folder goes.
        stores.ForEach(s => s.Flush());
        AppLog.Flush();
        Directory.Delete(dir, true);
    }

    private HistoryStore Store(string retention = "latest500")
    {
        // Every store shares the one file and clock, and is recorded so Cleanup can flush it.
        var store = new HistoryStore(file, true, retention, () => Now);
        stores.Add(store);
        return store;
    }

    /// <summary>
    /// Clean and Raw get the same text; Date is Now minus daysAgo.
    /// </summary>
    private static HistoryItem Item(string clean, double daysAgo, string app = "Notepad") =>
        new() { Clean = clean, Raw = clean, AppName = app, Date = Now.AddDays(-daysAgo) };

    [TestMethod]
    public void AppendedItemsComeBackNewestFirst()
    {
        var store = Store();
        var old = Item("old one", 2);
        store.Append(old);
        store.Append(Item("new one", 1));
        // Appending the same id again replaces the entry.
        old.Clean = "old edited";
        store.Append(old);
        store.Flush();
        var again = Store();
        // A second store over the flushed file reads the items back by date, newest first. The
        // edited entry stands in place of the old one rather than beside it.
        CollectionAssert.AreEqual(new[] { "new one", "old edited" }, again.Items.Select(i => i.Clean).ToArray());
        // SetHasRecording returns null for an unknown id and the updated item otherwise.
        Assert.IsNull(again.SetHasRecording(true, "no-such-id"));
        Assert.IsTrue(again.SetHasRecording(true, old.Id)!.HasRecording);
    }

    [TestMethod]
    public void OverTheCapTheOldestIsDropped()
    {
        var store = Store();
        var oldest = Item("first", 3);
        store.Append(oldest);
        // The oldest plus Cap - 1 more fill the store exactly, so the next append has to drop one.
        // Append returns the ids it dropped, which here is the oldest by date.
        for (var i = 1; i < HistoryStore.Cap; i++) store.Append(Item("item " + i, 1));
        var dropped = store.Append(Item("last", 0));
        CollectionAssert.AreEqual(new[] { oldest.Id }, dropped);
        Assert.AreEqual(HistoryStore.Cap, store.Items.Count);
    }

    [TestMethod]
    public void RetentionPrunesExpiredItems()
    {
        var store = Store();
        store.Append(Item("ten days", 10));
        store.Append(Item("two days", 2));
        var pruned = 0;
        store.Pruned += () => pruned++;
        // The new retention prunes straight away, and Pruned fires once for the pass.
        store.SetRetention("days7");
        CollectionAssert.AreEqual(new[] { "two days" }, store.Items.Select(i => i.Clean).ToArray());
        Assert.AreEqual(1, pruned);
        // An item already outside the window is not kept at all.
        var late = Item("eight days", 8);
        // An item already older than the window is dropped on arrival, and Append returns its own
        // id.
        CollectionAssert.AreEqual(new[] { late.Id }, store.Append(late));
        Assert.AreEqual(1, store.Items.Count);
    }

    [TestMethod]
    public void TurningSavingOffLeavesNoFileBehindAQueuedSave()
    {
        var store = Store();
        // Saves still queued, as a settings change applies them: the retention's rewrite, then saving off.
        for (var i = 0; i < 20; i++) store.Append(Item("kept " + i, 1));
        store.SetRetention("days30");
        store.SetSavingEnabled(false);
        store.Flush();
        // The last queued step wins, so no file remains even though earlier saves were still
        // pending.
        Assert.IsFalse(File.Exists(file));
    }

    [TestMethod]
    public void ListSearchesAndPages()
    {
        var store = Store();
        store.Append(Item("Hello world", 3));
        store.Append(Item("something else", 2, app: "Slack"));
        store.Append(Item("hello again", 1));
        CollectionAssert.AreEqual(new[] { "hello again", "Hello world" },
            store.List(" HELLO ", null, null).Select(i => i.Clean).ToArray());
        // A query also matches the app name, so "slack" finds the one item from Slack.
        Assert.AreEqual("something else", store.List("slack", null, null).Single().Clean);
        var first = store.List(null, 1, null).Single();
        // The third argument is a date cursor. Passing the date of the first page's item, "hello
        // again" at 1 day, returns the next older item, "something else" at 2 days.
        Assert.AreEqual("something else", store.List(null, 1, first.Date).Single().Clean);
    }

    [TestMethod]
    public void AnUnreadableFileIsKeptAsideOnTheNextSave()
    {
        File.WriteAllText(file, "{ broken");
        var store = Store();
        Assert.AreEqual(0, store.Items.Count);
        store.Append(Item("fresh", 0));
        store.Flush();
        // The broken file is only moved aside when a save replaces it, not when the store loads.
        Assert.AreEqual("{ broken", File.ReadAllText(Path.Combine(dir, "history.corrupt.json")));
        Assert.AreEqual(1, Store().Items.Count);
    }
}
