using Selnerex.Model;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class SnippetCsvTests
{
    [TestMethod]
    // The preview the page gets for a file: new rows to add, a row repeating a saved trigger
    // skipped, a row that is no snippet reported by its line.
    public void PreviewAddsNewRowsSkipsSavedOnesAndReportsBadRows()
    {
        const string file = "trigger,text\nsig,\"Best,\nAnna\"\nMy Address,elsewhere\nbrb,be right back\nlonely\n";
        var preview = SnippetCsv.Preview(file, [new Snippet("my address", "221B Baker Street")], "p1");
        Assert.AreEqual("""
            {"id":"p1","snippets":[{"trigger":"sig","text":"Best,\nAnna"},{"trigger":"brb","text":"be right back"}],"skipped":1,"errors":[{"line":6,"problem":"columns"}],"errorCount":1}
            """, preview.ToJsonString());
    }
}
