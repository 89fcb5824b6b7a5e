// Stand-in: the project's functions on the stand-in cloud server (see CloudServer.cs): account,
// dictation-quota, dictate, sync and billing, each over real per-account state kept in memory,
// except dictate, which has no language model behind it and answers from the request's own text,
// and billing, which takes no payment: every account is unpaid unless a test sets its plan.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selnerex.Stubs;

public sealed partial class CloudState
{
    private const int WordsRequired = 2000;
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private sealed class Account
    {
        internal required string Id { get; init; }
        internal string? Email { get; set; }
        internal bool Anonymous { get; set; } = true;
        internal string? FirstName { get; set; }
        internal string? LastName { get; set; }
        internal string? PendingEmail { get; set; }
        internal string? Locale { get; set; }
        internal string Plan { get; set; } = "free";
        internal long? PeriodEnd { get; set; }
        internal DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
        // The quota: the day it counts, the words used that day, and each operation's state.
        internal DateOnly Day { get; set; }
        internal int Used { get; set; }
        internal Dictionary<string, string> Operations { get; } = new(StringComparer.Ordinal);
        // The sync store: the live items and deletions by kind:id, and the last version given.
        internal Dictionary<string, JsonObject> Items { get; } = new(StringComparer.Ordinal);
        internal long Cursor { get; set; }
        internal string? ReferralCode { get; set; }
        internal (string Code, long At)? Applied { get; set; }
        internal HashSet<string> Claims { get; } = new(StringComparer.Ordinal);
    }

    internal Answer Function(string name, string? bearer, JsonObject body, string host)
    {
        lock (gate)
        {
            if (Caller(bearer) is not { } caller) return Error(401, "unauthorized");
            var account = caller.Account;
            var action = Str(body, "action");
            return name switch
            {
                "account" => AccountAction(account, action, body),
                "dictation-quota" => QuotaAction(account, action, body),
                "sync" => SyncAction(account, action, body),
                "billing" => BillingAction(account, action, body, host),
                _ => Error(404, "not-found"),
            };
        }
    }

    // ------------------------------------------------------------ account

    private Answer AccountAction(Account account, string? action, JsonObject body)
    {
        switch (action)
        {
            case "status":
                return new Answer(200, AccountJson(account));
            case "profile":
                account.FirstName = NonEmpty(Str(body, "firstName"));
                account.LastName = NonEmpty(Str(body, "lastName"));
                return new Answer(200, AccountJson(account));
            case "merge":
                // The anonymous account this PC used before signing in: what it holds moves here.
                if (Caller(Str(body, "anonymousToken")) is not { Account: { Anonymous: true } from } || from == account)
                    return Error(409, "nothing-to-merge");
                var referrals = accounts.Values.Count(a => a.Applied?.Code == from.ReferralCode && from.ReferralCode is not null);
                if (from.Applied is { } applied && account.Applied is null) account.Applied = applied;
                account.ReferralCode ??= from.ReferralCode;
                account.Claims.UnionWith(from.Claims);
                Remove(from);
                return new Answer(200, new JsonObject
                {
                    ["moved"] = new JsonObject { ["payments"] = 0, ["receipts"] = 0, ["grants"] = 0, ["referrals"] = referrals },
                });
            case "export":
                var export = AccountJson(account);
                export["accountID"] = account.Id;
                export["locale"] = account.Locale;
                export["createdAt"] = account.Created.ToUnixTimeMilliseconds();
                export["wordsToday"] = Today(account);
                export["items"] = new JsonArray([.. account.Items.Values.Where(i => i["payload"] is not null).Select(i => i.DeepClone())]);
                return new Answer(200, export);
            case "delete":
                Remove(account);
                return new Answer(200, new JsonObject { ["deleted"] = true });
            default:
                return Error(400, "bad-action");
        }
    }

    private JsonObject AccountJson(Account account) => new()
    {
        ["anonymous"] = account.Anonymous,
        ["email"] = account.Email,
        ["pendingEmail"] = account.PendingEmail,
        ["firstName"] = account.FirstName,
        ["lastName"] = account.LastName,
        ["plan"] = account.Plan,
        ["currentPeriodEnd"] = account.PeriodEnd,
        ["canSync"] = !account.Anonymous && Paid(account),
    };

    private void Remove(Account account)
    {
        accounts.Remove(account.Id);
        foreach (var session in sessions.Values.Where(s => s.AccountId == account.Id).ToList()) sessions.Remove(session.Id);
        mails.RemoveAll(m => m.AccountId == account.Id);
    }

    private static bool Paid(Account account) =>
        account.Plan is "pro" or "growth"
        && (account.PeriodEnd is not { } end || end > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    // ------------------------------------------------------------ dictation-quota

    /// <summary>The words used today; a new day starts from zero.</summary>
    private static int Today(Account account)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (account.Day != today) { account.Day = today; account.Used = 0; }
        return account.Used;
    }

    private Answer QuotaAction(Account account, string? action, JsonObject body)
    {
        var used = Today(account);
        var paid = Paid(account);
        var id = Str(body, "operationId")?.ToUpperInvariant();
        var known = id is not null && account.Operations.ContainsKey(id);
        switch (action)
        {
            case "status":
                return Quota(paid || used < FreeWords);
            case "reserve" when id is not null:
                // A refused reservation holds nothing, and a repeated one answers as before.
                if (known) return Quota(true);
                if (!paid && used >= FreeWords) return Quota(false);
                account.Operations[id] = "held";
                return Quota(true);
            case "commit" when known:
                if (account.Operations[id!] == "held")
                {
                    account.Used += Math.Clamp(Long(body["words"]) is { } words ? (int)Math.Min(words, 10000) : 0, 0, 10000);
                    account.Operations[id!] = "committed";
                }
                return account.Operations[id!] == "committed" ? Quota(true) : Error(409, "operation-unavailable");
            case "release" when known:
                if (account.Operations[id!] == "held") account.Operations[id!] = "released";
                return account.Operations[id!] == "released" ? Quota(true) : Error(409, "operation-unavailable");
            case "commit" or "release":
                return Error(409, "operation-unavailable");
            default:
                return Error(400, "bad-action");
        }

        Answer Quota(bool allowed) => new(200, new JsonObject
        {
            ["allowed"] = allowed,
            ["limit"] = FreeWords,
            ["used"] = account.Used,
            ["unlimited"] = paid,
        });
    }

    // ------------------------------------------------------------ dictate

    /// <summary>
    /// The cloud edit and polish. No language model stands behind it: clean text is the transcript
    /// with its spacing tidied, verbatim text is the transcript, and an instruction to edit a
    /// selection can't be carried out, which the answer says with its edit-failed flag.
    /// </summary>
    internal Answer Dictate(string? bearer, JsonObject meta)
    {
        lock (gate)
            if (Caller(bearer) is null) return Error(401, "unauthorized");
        var started = DateTimeOffset.UtcNow;
        var transcript = Str(meta, "transcript");
        if (string.IsNullOrEmpty(transcript)) return Error(400, "no-transcript");
        var mode = Str(meta, "mode") ?? "clean";
        var text = mode == "verbatim" ? transcript : string.Join(' ', transcript.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var flags = new JsonObject();
        if (mode == "edit") flags["edit-failed"] = true;
        else if (mode == "verbatim") flags["skipped"] = "verbatim";
        else if (text != transcript) flags["fixed"] = true;
        var answer = new JsonObject
        {
            ["text"] = mode == "edit" ? Str(meta, "selection") ?? "" : text,
            ["flags"] = flags,
            ["lang"] = (meta["languages"] as JsonArray)?.FirstOrDefault()?.DeepClone(),
            ["ms"] = new JsonObject { ["total"] = (DateTimeOffset.UtcNow - started).TotalMilliseconds },
        };
        if (flags.ContainsKey("fixed")) answer["raw"] = transcript;
        return new Answer(200, answer);
    }

    // ------------------------------------------------------------ sync

    private static readonly string[] Kinds = ["word", "alias", "replacement", "snippet", "instruction"];

    private Answer SyncAction(Account account, string? action, JsonObject body)
    {
        if (account.Anonymous) return Error(403, "sign-in-required");
        if (!Paid(account)) return Error(402, "plan-required");
        var since = Long(body["since"]) ?? 0;
        // A cursor this store never gave can't be followed: the client starts again from 0.
        if (since > account.Cursor || since < 0) return Error(409, "cursor-expired");
        switch (action)
        {
            case "pull":
                var limit = (int)Math.Clamp(Long(body["limit"]) ?? 500, 1, 1000);
                var newer = account.Items.Values.Where(i => Long(i["version"]) > since)
                    .OrderBy(i => Long(i["version"])).Take(limit + 1).ToList();
                var page = newer.Take(limit).ToList();
                return new Answer(200, new JsonObject
                {
                    ["items"] = new JsonArray([.. page.Select(i => i.DeepClone())]),
                    ["cursor"] = page.Count > 0 ? Long(page[^1]["version"]) : since,
                    ["more"] = newer.Count > limit,
                });
            case "push":
                // Changes made since the client's cursor that it hasn't pulled yet: it must pull.
                var pullNeeded = since < account.Cursor;
                JsonArray applied = [], conflicts = [], rejected = [];
                foreach (var item in (body["items"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    var kind = Str(item, "kind");
                    var id = Str(item, "id");
                    if (kind is null || !Kinds.Contains(kind) || string.IsNullOrEmpty(id)) continue;
                    var payload = item["payload"] as JsonObject;
                    if (payload is not null && payload.ToJsonString().Length > 16_384)
                    {
                        rejected.Add(new JsonObject { ["kind"] = kind, ["id"] = id, ["code"] = "too-large" });
                        continue;
                    }
                    var key = kind + ":" + id;
                    // The last push wins; one made over a version its sender never saw names what it overwrote.
                    if (account.Items.TryGetValue(key, out var current) && current["payload"] is not null
                        && Long(current["version"]) != Long(item["baseVersion"]))
                        conflicts.Add(new JsonObject
                        {
                            ["kind"] = kind, ["id"] = id,
                            ["overwritten"] = new JsonObject { ["version"] = current["version"]!.DeepClone(), ["payload"] = current["payload"]!.DeepClone() },
                        });
                    var version = ++account.Cursor;
                    account.Items[key] = new JsonObject { ["kind"] = kind, ["id"] = id, ["version"] = version, ["payload"] = payload?.DeepClone() };
                    applied.Add(new JsonObject { ["kind"] = kind, ["id"] = id, ["version"] = version });
                }
                var reply = new JsonObject { ["applied"] = applied, ["conflicts"] = conflicts, ["rejected"] = rejected, ["pullNeeded"] = pullNeeded };
                if (!pullNeeded) reply["cursor"] = account.Cursor;
                return new Answer(200, reply);
            default:
                return Error(400, "bad-action");
        }
    }

    // ------------------------------------------------------------ billing and referrals

    private Answer BillingAction(Account account, string? action, JsonObject body, string host)
    {
        switch (action)
        {
            case "status":
                return new Answer(200, BillingJson(account));
            case "checkout":
                var plan = Str(body, "plan");
                var period = Str(body, "period");
                var currency = Str(body, "currency");
                if (plan is not ("pro" or "growth") || period is not ("monthly" or "yearly") || currency is not ("usd" or "rub"))
                    return Error(400, "bad-request");
                if (Paid(account)) return Error(409, "already-paid");
                // The payment page's link, with a claim that this account could later restore
                // once paid; nothing is ever paid here.
                var claim = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                account.Claims.Add(claim);
                var product = (plan, period) switch
                {
                    ("pro", "monthly") => "prod_95279aa6ec",
                    ("pro", "yearly") => "prod_9e872d6733",
                    ("growth", "monthly") => "prod_19f26645a3",
                    _ => "prod_2a0088d7e7",
                };
                var acquirer = currency == "usd" ? "stripe" : "cloudpayments";
                return new Answer(200, new JsonObject
                {
                    ["url"] = $"https://payonline.one/quick?a={acquirer}&p={product}&currencies={currency}&sd_claim={claim}",
                });
            case "restore" or "activate":
                // A claim this server made is known but unpaid; any other code is unknown.
                var code = Str(body, "code") ?? "";
                return accounts.Values.Any(a => a.Claims.Contains(code)) ? Error(409, "claim-unavailable") : Error(404, "not-found");
            case "referral":
                return new Answer(200, ReferralJson(account, host));
            case "referral-apply":
                if (account.Anonymous) return Error(403, "sign-in-required");
                var owner = accounts.Values.FirstOrDefault(a => a.ReferralCode is not null && a.ReferralCode == Str(body, "code"));
                if (owner is null) return Error(409, "invalid-code");
                if (owner == account) return Error(409, "own-code");
                if (account.Applied is not null) return Error(409, "already-applied");
                account.Applied = (owner.ReferralCode!, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                return new Answer(200, BillingJson(account));
            default:
                return Error(400, "bad-action");
        }
    }

    private JsonObject BillingJson(Account account) => new()
    {
        ["plan"] = Paid(account) ? account.Plan : "free",
        ["currentPeriodEnd"] = Paid(account) ? account.PeriodEnd : null,
        ["freeLimit"] = FreeWords,
        ["freeRemaining"] = Math.Max(0, FreeWords - Today(account)),
    };

    private JsonObject ReferralJson(Account account, string host)
    {
        account.ReferralCode ??= "SD-" + string.Concat(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]));
        var invited = accounts.Values.Where(a => a.Applied?.Code == account.ReferralCode).ToList();
        return new JsonObject
        {
            ["code"] = account.ReferralCode,
            ["link"] = $"https://{host}/invite#{account.ReferralCode}",
            ["wordsRequired"] = WordsRequired,
            // Rewards are paid months, and nothing is paid here.
            ["rewardMonths"] = 0,
            ["monthsPerReward"] = 1,
            ["rewardsLeftThisYear"] = 12,
            ["referrals"] = new JsonArray([.. invited.Select(a => new JsonObject
            {
                ["joinedAt"] = a.Applied!.Value.At,
                ["words"] = Today(a),
                ["rewarded"] = false,
            })]),
            ["applied"] = account.Applied is { } applied ? new JsonObject { ["code"] = applied.Code, ["appliedAt"] = applied.At } : null,
            ["canApply"] = !account.Anonymous && account.Applied is null,
        };
    }

    private static string? NonEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static long? Long(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<long>(out var number) ? number
        : node is JsonValue other && other.TryGetValue<double>(out var real) ? (long)real : null;
}
