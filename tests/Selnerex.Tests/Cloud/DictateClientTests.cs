/*
 * Checks how DictateClient turns a DictateRequest into JSON metadata and a multipart body, and how
 * many seconds it allows a request. It also checks how server answers and failures are read into
 * results and DictateExceptions. Meta, Form, Answer and Failure are static and are checked on
 * their bytes; BudgetFor needs a client, built over a plain HttpClient.
 */
using System.Text;
using System.Text.Json.Nodes;
using Selnerex.Cloud;

namespace Selnerex.Tests.Cloud;

[TestClass]
public class DictateClientTests
{
    /// <summary>
    /// Parses Meta's bytes back into an object so single keys can be checked without matching the
    /// whole string.
    /// </summary>
    static JsonObject MetaJson(DictateRequest r) => (JsonObject)JsonNode.Parse(DictateClient.Meta(r, "c/1"))!;

    [TestMethod]
    public void MetaIsWrittenInKeyOrderWithItsCaps()
    {
        var request = new DictateRequest
        {
            Languages = ["ru", "en"], AppName = "Блокнот", Before = "a\"b", Words = ["x"],
            Transcript = "hi\n\u0001", BudgetMs = 5000, OperationId = Guid.Parse("0F8FAD5B-D9CB-469F-A165-70867728950E"),
        };
        // Keys come out in sorted order and absent fields as empty strings with mode clean. The
        // GUID is lower-case, quotes, newlines and control characters are escaped, and the
        // non-ASCII app name is written as is. The 5000 ms budget is held to 3000.
        Assert.AreEqual(
            """{"after":"","appName":"Блокнот","before":"a\"b","budgetMs":3000,"client":"c/1","id":"0f8fad5b-d9cb-469f-a165-70867728950e","languages":["ru","en"],"mode":"clean","selection":"","transcript":"hi\n\u0001","words":["x"]}""",
            Encoding.UTF8.GetString(DictateClient.Meta(request, "c/1")));

        // Of 1301 characters before the caret only the last 1200 are kept, and of 501 after it
        // only the first 400. A 50 ms budget is raised to 200. With no OperationId there is no id
        // key, just as there is no budgetMs key when BudgetMs is null.
        var text = MetaJson(new DictateRequest { Before = new string('a', 1300) + "b", After = "c" + new string('d', 500), Transcript = "t", BudgetMs = 50 });
        Assert.AreEqual(new string('a', 1199) + "b", (string?)text["before"]);
        Assert.AreEqual("c" + new string('d', 399), (string?)text["after"]);
        Assert.AreEqual(200, (int)text["budgetMs"]!);
        Assert.IsFalse(text.ContainsKey("id"));
        Assert.IsFalse(MetaJson(new DictateRequest { Transcript = "t" }).ContainsKey("budgetMs"));

        // An edit sends no text around the caret and always names its fix box.
        var edit = MetaJson(new DictateRequest { Mode = "edit", Before = "xx", After = "yy", Transcript = "shorter", Elapsed = 0.4 });
        Assert.AreEqual("", (string?)edit["before"]);
        Assert.AreEqual("", (string?)edit["after"]);
        Assert.AreEqual(1250, (int)edit["budgetMs"]!);

        // Caret text is cut on whole graphemes.
        Assert.AreEqual("👍🏽", DictateClient.Tail("ab👍🏽", 1));
        Assert.AreEqual("👍🏽", DictateClient.Head("👍🏽ab", 1));
    }

    [TestMethod]
    public void FormIsOneMetaPartUnderItsBoundary()
    {
        // The transcript holds the boundary's own prefix, yet the body must still be exactly one
        // meta part closed by the boundary.
        var request = new DictateRequest { Transcript = "selnerex-" };
        var (body, contentType) = DictateClient.Form(request, "c/1");
        const string Prefix = "multipart/form-data; boundary=";
        Assert.IsTrue(contentType.StartsWith(Prefix + "selnerex-", StringComparison.Ordinal), contentType);
        var boundary = contentType[Prefix.Length..];
        var meta = Encoding.UTF8.GetString(DictateClient.Meta(request, "c/1"));
        Assert.AreEqual(
            $"--{boundary}\r\nContent-Disposition: form-data; name=\"meta\"\r\nContent-Type: application/json\r\n\r\n{meta}\r\n--{boundary}--\r\n",
            Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// In these rows a clean budget comes out 0.25 s above its milliseconds (800 gives 1.05), no
    /// budget gives 3.25, 10000 is held at 7.5, and an empty transcript gives 0. An edit gets less
    /// the more time has elapsed (0.4 gives 1.5), and -5 gives 1.9. An elapsed of 1.3, a NaN or any
    /// set budget gives 0.
    /// </summary>
    [DataTestMethod]
    [DataRow("clean", "t", -1, 0.0, 3.25)]
    [DataRow("clean", "t", 10000, 0.0, 7.5)]
    [DataRow("clean", "t", 800, 0.0, 1.05)]
    [DataRow("clean", "", -1, 0.0, 0.0)]
    [DataRow("edit", "t", -1, 0.4, 1.5)]
    [DataRow("edit", "t", -1, -5.0, 1.9)]
    [DataRow("edit", "t", -1, 1.3, 0.0)]
    [DataRow("edit", "t", 400, 0.0, 0.0)]
    [DataRow("edit", "t", -1, double.NaN, 0.0)]
    public void BudgetFollowsTheRequestAndTheEditBox(string mode, string transcript, int budgetMs, double elapsed, double seconds)
    {
        var client = new DictateClient(new CloudSession(new HttpClient(), null!, null!, TimeProvider.System, "c/1"), () => true);
        var request = new DictateRequest
        {
            Mode = mode, Transcript = transcript, Elapsed = elapsed, BudgetMs = budgetMs < 0 ? null : budgetMs,
        };
        Assert.AreEqual(seconds, client.BudgetFor(request), 1e-9);
    }

    static byte[] Bytes(string json) => Encoding.UTF8.GetBytes(json);

    [TestMethod]
    public void AnswersAreReadIntoTheResult()
    {
        // ms 12.5 rounds up to 13. An object of flags keeps only the keys set to true, so the
        // empty fallback is dropped.
        var polished = DictateClient.Answer(Bytes("""{"text":"Hi.","raw":"hi","flags":{"fixed":true,"silence":false,"fallback":""},"ms":12.5,"lang":"en"}"""));
        Assert.AreEqual(("Hi.", "hi", 13, "en", true), (polished.Text, polished.Raw, polished.Ms, polished.Language, polished.PolishApplied));
        CollectionAssert.AreEqual(new[] { "fixed" }, polished.Flags.ToArray());

        // Flags may also be an array, whose non-string items are skipped. ms may be an object read
        // from total, and an absent raw takes the text.
        var plain = DictateClient.Answer(Bytes("""{"text":"hi","flags":["fixed",1],"ms":{"total":40}}"""));
        Assert.AreEqual(("hi", "hi", 40, false), (plain.Text, plain.Raw, plain.Ms, plain.PolishApplied));
        CollectionAssert.AreEqual(new[] { "fixed" }, plain.Flags.ToArray());

        // An answer with no text is a server failure carrying status 200, even with an edit-failed
        // flag set. With text present, the flag is matched across case and separators, so
        // Edit_Failed raises editFailed.
        var noText = Assert.ThrowsException<DictateException>(() => DictateClient.Answer(Bytes("""{"raw":"x","flags":{"edit-failed":true}}""")));
        Assert.AreEqual(("server", 200), (noText.Code, noText.Status));
        var editFailed = Assert.ThrowsException<DictateException>(() => DictateClient.Answer(Bytes("""{"text":"t","flags":{"Edit_Failed":true}}""")));
        Assert.AreEqual("editFailed", editFailed.Code);
    }

    [DataTestMethod]
    [DataRow(402, "{}", "limit", "limit")]
    [DataRow(429, """{"code":"quota-exhausted"}""", "limit", "limit")]
    [DataRow(422, """{"error":"bad-input"}""", "rejected", "rejected 422 bad-input")]
    [DataRow(413, """{"code":"Too Big"}""", "rejected", "rejected 413")]
    [DataRow(500, """{"code":"edit_failed"}""", "editFailed", "edit failed")]
    [DataRow(503, "not json", "server", "server 503")]
    public void FailuresAreNamedByStatusAndStableCode(int status, string body, string code, string message)
    {
        var failure = DictateClient.Failure(status, Bytes(body));
        Assert.AreEqual((code, message), (failure.Code, failure.Message));
    }
}
