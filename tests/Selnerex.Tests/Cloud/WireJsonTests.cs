using System.Text.Json.Nodes;
using Selnerex.Cloud;

namespace Selnerex.Tests.Cloud;

[TestClass]
public class WireJsonTests
{
    static JsonObject Json(string json) => (JsonObject)JsonNode.Parse(json)!;

    [TestMethod]
    public void AccountStateLeavesOutWhatIsUnknown()
    {
        var sync = WireJson.SyncState("idle");
        var anonymous = WireJson.AccountState(true, null, "a@b.cd", null, null, null, false, sync, null);
        Assert.AreEqual("""{"anonymous":true,"pendingEmail":"a@b.cd","canSync":false,"sync":{"status":"idle","conflicts":0,"rejected":0}}""",
            anonymous.ToJsonString());
        var signedIn = WireJson.AccountState(false, "a@b.cd", null, "Ann", "Lee", "pro", true,
            WireJson.SyncState("error", "offline", 1700000000000, 2, 1), "signedOut");
        Assert.AreEqual("""{"anonymous":false,"email":"a@b.cd","firstName":"Ann","lastName":"Lee","plan":"pro","canSync":true,"sync":{"status":"error","error":"offline","lastSyncedAt":1700000000000,"conflicts":2,"rejected":1},"notice":"signedOut"}""",
            signedIn.ToJsonString());
    }

    [TestMethod]
    public void StoredAccountViewAndPendingSignInReadBack()
    {
        // What SetView and SetPending keep is what the next start reads.
        var view = new AccountView("u1", false, "a@b.cd", null, "Ann", null, "growth", 1800000000000, true);
        Assert.AreEqual(view, AccountView.Read(view.Json().ToJsonString()));
        Assert.IsNull(AccountView.Read("""{"email":"a@b.cd"}"""));
        Assert.IsNull(AccountView.Read("not json"));
        Assert.IsNull(AccountView.From("u1", Json("""{"plan":"platinum"}""")).Plan);
        Assert.IsTrue(AccountView.From("u1", Json("{}")).Anonymous);

        foreach (var (flow, codeType) in new[]
                 { (PendingSignIn.FlowKind.Link, "email_change"), (PendingSignIn.FlowKind.SignIn, "email"), (PendingSignIn.FlowKind.Change, "email_change") })
        {
            var pending = new PendingSignIn("a@b.cd", flow, "verifier", 1700000000.5);
            Assert.AreEqual(pending, PendingSignIn.Read(pending.Json().ToJsonString()));
            Assert.AreEqual(codeType, pending.CodeType);
        }
        Assert.IsNull(PendingSignIn.Read("""{"email":"a@b.cd","flow":"other","verifier":"v","sentAt":1}"""));
    }

    [DataTestMethod]
    [DataRow("""{"plan":"pro","currentPeriodEnd":1800000000000}""", """{"plan":"pro","currentPeriodEnd":1800000000000}""")]
    [DataRow("""{"plan":"free","currentPeriodEnd":null,"freeLimit":2000,"freeRemaining":null,"extra":1}""", """{"plan":"free","currentPeriodEnd":null,"freeLimit":2000}""")]
    [DataRow("""{"plan":"growth","currentPeriodEnd":1.8E12}""", """{"plan":"growth","currentPeriodEnd":1800000000000}""")]
    [DataRow("""{"plan":"free"}""", null)]
    [DataRow("""{"plan":"gold","currentPeriodEnd":null}""", null)]
    [DataRow("""{"plan":"pro","currentPeriodEnd":"soon"}""", null)]
    [DataRow("""{"plan":"free","currentPeriodEnd":null,"freeRemaining":1.5}""", null)]
    public void BillingStatusKeepsOnlyCheckedFields(string raw, string? expected)
    {
        Assert.AreEqual(expected, WireJson.BillingStatus(Json(raw))?.ToJsonString());
    }

    [TestMethod]
    public void ReferralStatusIsRebuiltFromCheckedValues()
    {
        const string good = """
            {"code":"SD-K7M9PQ","link":"https://selnerex.example/r/K7M9PQ","wordsRequired":2000,"rewardMonths":0,
             "rewardsLeftThisYear":3,"canApply":true,"referrals":[{"joinedAt":1700000000000,"words":0,"rewarded":false}],"secret":"x"}
            """;
        var status = WireJson.ReferralStatus(Json(good))!;
        Assert.AreEqual(1, (int)status["monthsPerReward"]!);
        Assert.IsFalse(status.ContainsKey("secret"));
        Assert.IsTrue(status.ContainsKey("applied") && status["applied"] is null);

        foreach (var (from, to) in new[]
                 {
                     ("\"SD-K7M9PQ\"", "\"sd-k7m9pq\""),
                     ("\"https://selnerex.example/r/K7M9PQ\"", "\"http://selnerex.example/r\""),
                     ("\"joinedAt\":1700000000000", "\"joinedAt\":0"),
                     ("\"rewardMonths\":0", "\"rewardMonths\":-1"),
                     ("\"canApply\":true", "\"canApply\":\"yes\""),
                     ("\"secret\":\"x\"", "\"applied\":{\"code\":\"SD-K7M9PQ\"}"),
                     ("\"secret\":\"x\"", "\"monthsPerReward\":0"),
                 })
            Assert.IsNull(WireJson.ReferralStatus(Json(good.Replace(from, to))), to);
        var applied = WireJson.ReferralStatus(Json(good.Replace("\"secret\":\"x\"", "\"applied\":{\"code\":\"SD-ABCDEF\",\"appliedAt\":5}")))!;
        Assert.AreEqual("""{"code":"SD-ABCDEF","appliedAt":5}""", applied["applied"]!.ToJsonString());
    }
}
