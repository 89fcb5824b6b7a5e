using Selnerex.Model;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class StatsAdapterTests
{
    [TestMethod]
    // A dictation kept in history is counted in its day, saved beside the history file and read
    // back at the next launch; a reset clears the file too.
    public void RecordedDaysPersistUntilReset()
    {
        var folder = Directory.CreateTempSubdirectory("selnerex-stats").FullName;
        var history = Path.Combine(folder, "history.json");
        // AppLog writes under Paths.Root; keep it in the throwaway folder.
        Paths.Root = folder;
        try
        {
            var stats = new StatsAdapter(history, [], ["en"]);
            stats.Record(new HistoryItem { Clean = "hello there friend", Raw = "hello there friend" }, ["en"]);
            stats.Flush();
            var day = new StatsAdapter(history, [], ["en"]).Days().Single()!;
            Assert.AreEqual((1, 3, 1), ((int)day["dictations"]!, (int)day["words"]!, (int)day["languages"]!["en"]!));
            stats.Reset();
            stats.Flush();
            Assert.AreEqual((0, 0), (stats.Days().Count, new StatsAdapter(history, [], ["en"]).Days().Count));
        }
        finally
        {
            AppLog.Flush();
            Directory.Delete(folder, true);
        }
    }
}
