/*
 * Checks that the no-op stats sink reports zero days, both after recording a dictated item and
 * after a reset.
 */
namespace Bridge;

using Selnerex.Bridge;
using Selnerex.Model;

[TestClass]
public sealed class NoStatsTests
{
    [TestMethod]
    public void RecordsAndResetsNothing()
    {
        IStats stats = new NoStats();
        stats.Record(new HistoryItem { Clean = "hello there", Date = DateTimeOffset.UtcNow }, new[] { "en" });
        AssertIs.EqualTo(0, stats.Days().Count);
        stats.Reset();
        AssertIs.EqualTo(0, stats.Days().Count);
    }
}
