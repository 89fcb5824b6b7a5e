/*
 * Runs the cloud client's account, dictation, quota, sync and billing jobs against a CloudServer
 * started on port 0. Each test has its own server state and one or two CloudClient instances.
 * Account commands go through HandleAccount and answer with short status strings that the tests
 * compare. Server-side facts such as mailed codes, plans and signing keys are read or changed
 * directly through server.State to steer each case.
 */
using System.Text;
using System.Text.Json.Nodes;
using Selnerex.Cloud;
using Selnerex.Stubs;

namespace Selnerex.Tests.Cloud;

/// <summary>The cloud client's jobs, run against the stand-in server on a free 127.0.0.1 port.</summary>
[TestClass]
public sealed class CloudJobsTests
{
    /// <summary>
    /// await using disposes the server when run completes or throws.
    /// </summary>
    private static async Task<T> With<T>(CloudState state, Func<CloudServer, Task<T>> run)
    {
        await using var server = await CloudServer.StartAsync(0, state);
        return await run(server);
    }

    /// <summary>
    /// Wraps run to return a dummy true, so both overloads share one server lifetime.
    /// </summary>
    private static Task With(CloudState state, Func<CloudServer, Task> run) =>
        With(state, async server => { await run(server); return true; });

    [TestMethod]
    public Task AnonymousStartAndAccountState() => With(new CloudState(), async server =>
    {
        using var pc = new CloudClient(server);
        // A fresh client with no stored refresh token reports that it needs sign-in.
        Assert.IsTrue(pc.Services.NeedsSignIn);
        // The first call opens an anonymous account; syncing wants one signed in.
        Assert.AreEqual("signInRequired", await pc.Account("syncNow"));
        var state = pc.Services.State();
        Assert.AreEqual(true, (bool?)state["anonymous"]);
        Assert.AreEqual("free", (string?)state["plan"]);
        Assert.AreEqual(false, (bool?)state["canSync"]);
        Assert.IsNull(state["email"]);
    });

    [TestMethod]
    public Task SignInByEmailCode() => With(new CloudState(), async server =>
    {
        using var pc = new CloudClient(server);
        // While the code is awaited, the address shows as pendingEmail and is cleared once
        // verified.
        Assert.AreEqual("sent", await pc.Account("accountSignIn", new JsonObject { ["email"] = "anna@example.org" }));
        Assert.AreEqual("anna@example.org", (string?)pc.Services.State()["pendingEmail"]);
        var code = server.State.LastMail("anna@example.org")!.Code;
        Assert.AreEqual("signedIn", await pc.Account("accountVerify", new JsonObject { ["code"] = code }));
        var state = pc.Services.State();
        Assert.AreEqual(false, (bool?)state["anonymous"]);
        Assert.AreEqual("anna@example.org", (string?)state["email"]);
        Assert.IsNull(state["pendingEmail"]);
        Assert.IsFalse(pc.Services.NeedsSignIn);
    });

    [TestMethod]
    public Task ProfileExportSignOutAndDelete() => With(new CloudState { MailInterval = TimeSpan.Zero }, async server =>
    {
        using var pc = new CloudClient(server);
        await pc.SignInAsync(server, "boris@example.org");
        // The first name is stored trimmed.
        Assert.AreEqual("saved", await pc.Account("accountProfile", new JsonObject { ["firstName"] = " Борис ", ["lastName"] = "Петров" }));
        Assert.AreEqual("Борис", (string?)pc.Services.State()["firstName"]);

        Assert.AreEqual("saved", await pc.Account("accountExport"));
        var export = JsonNode.Parse(pc.Saved!.Value.Bytes)!;
        Assert.AreEqual("boris@example.org", (string?)export["email"]);
        Assert.AreEqual("Петров", (string?)export["lastName"]);
        // The export is handed to SaveFile as JSON bytes under a name with a fixed prefix.
        StringAssert.StartsWith(pc.Saved.Value.Name, "Selnerex account data ");

        // Signed out, the PC starts over anonymously; the account stays on the server, so the
        // address signs in to it again (a sign-in code, not a new link).
        Assert.AreEqual("signedOut", await pc.Account("accountSignOut"));
        Assert.AreEqual(true, (bool?)pc.Services.State()["anonymous"]);
        await pc.SignInAsync(server, "boris@example.org");
        Assert.AreEqual("email", server.State.LastMail("boris@example.org")!.Type);
        Assert.AreEqual("Борис", (string?)pc.Services.State()["firstName"]);

        // Deleted, the address belongs to no account: signing in with it links a new one.
        Assert.AreEqual("deleted", await pc.Account("accountDelete"));
        Assert.IsNull(pc.Services.State()["email"]);
        await pc.SignInAsync(server, "boris@example.org");
        Assert.AreEqual("email_change", server.State.LastMail("boris@example.org")!.Type);
        // The newly linked account carries none of the deleted profile.
        Assert.IsNull(pc.Services.State()["firstName"]);
    });

    [TestMethod]
    public Task CloudEdit() => With(new CloudState(), async server =>
    {
        using var pc = new CloudClient(server);
        // As the dictation does: the words are reserved first, and the edit names the reservation.
        var reservation = await pc.Services.Quota.ReserveAsync(Guid.NewGuid());
        var result = await pc.Services.Dictate.DictateAsync(new DictateRequest
        {
            Languages = ["ru"], Mode = "clean", Transcript = "привет  мир ", BudgetMs = 3000,
            OperationId = reservation.Id, OperationAccountId = reservation.Account,
        });
        // Clean mode collapses the double space and trims the end, while Raw keeps the transcript
        // as sent.
        Assert.AreEqual("привет мир", result.Text);
        Assert.AreEqual("привет  мир ", result.Raw);
        Assert.IsTrue(result.PolishApplied);
        Assert.AreEqual("ru", result.Language);
    });

    [TestMethod]
    public Task QuotaReserveAndSettleUntilTheLimitRefuses() => With(new CloudState { FreeWords = 10 }, async server =>
    {
        using var pc = new CloudClient(server);
        var quota = pc.Services.Quota;
        // A dictation that was not inserted gives its words back.
        var dropped = await quota.ReserveAsync(Guid.NewGuid());
        // Settling as not inserted returns the reserved words, so Used stays 0.
        quota.Settle(dropped, inserted: false);
        Assert.AreEqual(0, (await quota.StatusAsync()).Used);

        var used = new List<int>();
        DictationReservation reservation;
        // A reservation is allowed while usage is under 10. After 0, 4 and 8 each reservation
        // passes and is settled at 4 words. The fourth reservation sees 12 and is refused, so the
        // last settle may pass the limit.
        while ((reservation = await quota.ReserveAsync(Guid.NewGuid())).Status.Allowed)
        {
            quota.Settle(reservation, inserted: true, words: 4);
            used.Add((await quota.StatusAsync()).Used);
            // Stops the loop if a refusal never comes.
            Assert.IsTrue(used.Count < 5, "the limit never refused");
        }
        CollectionAssert.AreEqual(new[] { 4, 8, 12 }, used);
        Assert.AreEqual(12, reservation.Status.Used);
        Assert.IsFalse((await quota.StatusAsync()).Allowed);
    });

    [TestMethod]
    public Task ListsPushedAndPulledBackByASecondClient() => With(new CloudState(), async server =>
    {
        using var first = new CloudClient(server);
        first.Lists["words"] = new JsonArray("Selnerex");
        await first.SignInAsync(server, "vera@example.org");
        // Syncing needs a plan that allows it.
        Assert.AreEqual("planRequired", await first.Account("syncNow"));
        // The plan expiry is given in Unix milliseconds, 30 days ahead.
        server.State.SetPlan("vera@example.org", "pro", DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds());
        Assert.AreEqual("synced", await first.Account("syncNow"));

        // An edit is pushed a few seconds after the lists change.
        first.Lists["words"] = new JsonArray("Selnerex", "Whisper");
        first.Lists["replacements"] = new JsonArray(new JsonObject { ["from"] = "эс эн", ["to"] = "SN" });
        // ListsChanged does not push at once. The loop polls the log every 100 ms for the edit's
        // completion line and fails after 15 seconds.
        first.Services.ListsChanged();
        for (var waited = 0; !first.Log.Any(line => line.Contains("sync: done (edit)")); waited += 100)
        {
            Assert.IsTrue(waited < 15_000, "the edit was never pushed");
            await Task.Delay(100);
        }

        using var second = new CloudClient(server);
        await second.SignInAsync(server, "vera@example.org");
        Assert.AreEqual("synced", await second.Account("syncNow"));
        // The order of the pulled words is not asserted.
        CollectionAssert.AreEquivalent(new[] { "Selnerex", "Whisper" },
            second.Lists["words"]!.AsArray().Select(w => (string?)w).ToArray());
        Assert.AreEqual("SN", (string?)second.Lists["replacements"]![0]!["to"]);
    });

    [TestMethod]
    public Task AliasEditedOnTwoPCsKeepsTheFormsOfBoth() => With(new CloudState(), async server =>
    {
        using var first = new CloudClient(server);
        using var second = new CloudClient(server);
        first.Lists["aliases"] = new JsonObject { ["Selnerex"] = new JsonArray("селнерекс") };
        await first.SignInAsync(server, "lev@example.org");
        server.State.SetPlan("lev@example.org", "growth", DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds());
        Assert.AreEqual("synced", await first.Account("syncNow"));
        await second.SignInAsync(server, "lev@example.org");
        Assert.AreEqual("synced", await second.Account("syncNow"));

        // Both PCs change the alias before seeing the other's change: the later push overwrites a
        // version it never saw, and the server's answer names what it overwrote.
        first.Lists["aliases"] = new JsonObject { ["Selnerex"] = new JsonArray("селнерекс", "сельнерекс") };
        second.Lists["aliases"] = new JsonObject { ["Selnerex"] = new JsonArray("селнерекс", "силнерекс") };
        Assert.AreEqual("synced", await first.Account("syncNow"));
        Assert.AreEqual("synced", await second.Account("syncNow"));
        // The second push reports one conflict, and the merge keeps the forms of both. The third
        // sync lets the first PC pull the merged list.
        Assert.AreEqual(1, (int?)second.Services.Sync.State()["conflicts"]);
        Assert.AreEqual("synced", await first.Account("syncNow"));
        foreach (var pc in new[] { first, second })
            CollectionAssert.AreEquivalent(new[] { "селнерекс", "сельнерекс", "силнерекс" },
                pc.Lists["aliases"]!["Selnerex"]!.AsArray().Select(f => (string?)f).ToArray());
    });

    [TestMethod]
    public Task BillingStatusUnpaidAndACheckoutLink() => With(new CloudState { FreeWords = 500 }, async server =>
    {
        using var pc = new CloudClient(server);
        // HandleBilling answers with a result and an error, and exactly one of them is expected
        // here.
        var (status, error) = await pc.Services.HandleBilling("main", "billingStatus", null);
        Assert.IsNull(error);
        Assert.AreEqual("free", (string?)status!["plan"]);
        Assert.AreEqual(500, (int?)status["freeRemaining"]);

        var (checkout, refused) = await pc.Services.HandleBilling("main", "billingCheckout",
            new JsonObject { ["plan"] = "pro", ["period"] = "yearly", ["currency"] = "rub" });
        Assert.IsNull(refused);
        StringAssert.StartsWith((string?)checkout!["url"], "https://payonline.one/quick?a=cloudpayments&p=prod_9e872d6733&");
        // Nothing is paid until the payment is made.
        Assert.AreEqual("free", (string?)(await pc.Services.HandleBilling("main", "billingStatus", null)).Result!["plan"]);
    });

    [TestMethod]
    public Task RefusedTokenIsRenewedOnceAndTheCallRepeated() => With(new CloudState(), async server =>
    {
        using var pc = new CloudClient(server);
        await pc.SignInAsync(server, "gleb@example.org");
        // The server stops taking every token it gave: each call gets 401, renews, and goes through.
        server.State.RotateSigningKey();
        Assert.AreEqual("saved", await pc.Account("accountProfile", new JsonObject { ["firstName"] = "Глеб" }));
        server.State.RotateSigningKey();
        Assert.AreEqual("тест", (await pc.Services.Dictate.DictateAsync(new DictateRequest { Transcript = "тест" })).Text);
        server.State.RotateSigningKey();
        Assert.IsTrue((await pc.Services.Quota.ReserveAsync(Guid.NewGuid())).Status.Allowed);
        // Renewal keeps the same signed-in account.
        Assert.AreEqual("gleb@example.org", (string?)pc.Services.State()["email"]);
    });

    [TestMethod]
    public Task BusyServerAndRefusedCode() => With(new CloudState { SignupsPerHour = 1 }, async server =>
    {
        using var first = new CloudClient(server);
        Assert.AreEqual("sent", await first.Account("accountSignIn", new JsonObject { ["email"] = "dina@example.org" }));
        // A second mail to the address within the minute is refused with 429.
        Assert.AreEqual("rateLimited", await first.Account("accountResend"));
        // A wrong code is refused, and the sign-in still waits for the right one.
        var code = server.State.LastMail("dina@example.org")!.Code;
        // Whatever the real code is, this picks one that differs from it.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.AreEqual("invalidCode", await first.Account("accountVerify", new JsonObject { ["code"] = wrong }));
        // The right code still succeeds after a wrong one.
        Assert.AreEqual("signedIn", await first.Account("accountVerify", new JsonObject { ["code"] = code }));

        // No more anonymous accounts this hour: a second PC is told 429.
        using var second = new CloudClient(server);
        // The first client's anonymous account used the hour's single signup, so this first call,
        // which would open one, is refused.
        Assert.AreEqual("rateLimited", await second.Account("accountSignIn", new JsonObject { ["email"] = "egor@example.org" }));
        // Dictation reports the same refusal as a DictateException carrying the HTTP status.
        var busy = await Assert.ThrowsExceptionAsync<DictateException>(() =>
            second.Services.Dictate.DictateAsync(new DictateRequest { Transcript = "тест" }));
        Assert.AreEqual(429, busy.Status);
    });
}
