/*
 * Sends billing and referral actions to the "billing" backend function and turns each outcome into
 * either parsed JSON or a BillingException carrying a short code. Every action goes through
 * CallAsync, which fetches a session token, retries once on 401 with a refreshed token for the
 * same account, and maps non-200 statuses to codes that depend on the action. Status, restore,
 * activate and referral-apply wrap the reply in ConfirmedBilling with the account that signed the
 * call and a timestamp taken before sending. Referral actions turn any failure other than
 * cancellation into a ReferralFailure code through AsReferral. Checkout checks the returned
 * payment link against the requested plan, period and currency before returning it.
 */
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>Referral failure codes, shown next to the billing ones.</summary>
internal static class ReferralFailure
{
    internal const string InvalidCode = "invalid-code";
    internal const string OwnCode = "own-code";
    internal const string AlreadyApplied = "already-applied";
    internal const string NotEligible = "not-eligible";
    internal const string RateLimited = "rate-limited";
    internal const string Disabled = "referrals-disabled";
    internal const string Unavailable = "unavailable";
    internal const string NotConfigured = "not-configured";
    internal const string Offline = "offline";
    internal const string SignInRequired = "sign-in-required";
    /// <summary>
    /// AsReferral and CallAsync test server codes against this set, and any code outside it becomes
    /// "unavailable", so a new referral code must be added here as well as declared above.
    /// </summary>
    internal static readonly HashSet<string> All = new()
    {
        InvalidCode, OwnCode, AlreadyApplied, NotEligible, RateLimited, Disabled,
        Unavailable, NotConfigured, Offline, SignInRequired
    };
}

/// <summary>A billing failure the account error wording can show.</summary>
internal sealed class BillingException(string code) : Exception(code)
{
    /// <summary>
    /// The same string is also the exception message, since it is passed to the base constructor.
    /// </summary>
    internal string Code { get; } = code;
}

/// <summary>
/// A parsed billing status together with the account that signed the call
/// and the timestamp taken before the request was sent.
/// </summary>
internal sealed record ConfirmedBilling(JsonObject Status, string AccountId, long RequestedAt)
{
    /// <summary>
    /// A missing or non-string "plan" is treated as "free".
    /// </summary>
    internal string Plan => CloudJson.String(Status, "plan") ?? "free";
    internal long? CurrentPeriodEnd => CloudJson.Int64(Status["currentPeriodEnd"]);
}

internal sealed class BillingClient(CloudSession session)
{
    private readonly CloudSession _session = session;

    /// <summary>action=status.</summary>
    internal Task<ConfirmedBilling> StatusAsync(CancellationToken ct) =>
        ConfirmedAsync(new JsonObject { ["action"] = "status" }, ct);

    /// <summary>action=restore.</summary>
    internal Task<ConfirmedBilling> RestoreAsync(string code, CancellationToken ct) =>
        ConfirmedAsync(new JsonObject { ["action"] = "restore", ["code"] = code }, ct);

    /// <summary>action=activate.</summary>
    internal Task<ConfirmedBilling> ActivateAsync(string ticket, CancellationToken ct) =>
        ConfirmedAsync(new JsonObject { ["action"] = "activate", ["code"] = ticket }, ct);

    /// <summary>action=referral.</summary>
    internal async Task<JsonObject> ReferralStatusAsync(CancellationToken ct)
    {
        try
        {
            var (body, _) = await CallAsync(new JsonObject { ["action"] = "referral" }, ct).ConfigureAwait(false);
            // A 200 reply that WireJson.ReferralStatus does not accept becomes Unavailable, and
            // the catch below passes it through unchanged because that code is in All.
            return WireJson.ReferralStatus(body) ?? throw new BillingException(ReferralFailure.Unavailable);
        }
        catch (Exception error) when (error is not OperationCanceledException) { throw AsReferral(error); }
    }

    /// <summary>action=referral-apply.</summary>
    internal async Task<ConfirmedBilling> ReferralApplyAsync(string raw, CancellationToken ct)
    {
        // Input that Referrals.Code rejects fails here with InvalidCode before any request,
        // outside the try, so it is never remapped.
        var code = Referrals.Code(raw);
        if (code is null) throw new BillingException(ReferralFailure.InvalidCode);
        try
        {
            return await ConfirmedAsync(new JsonObject { ["action"] = "referral-apply", ["code"] = code }, ct)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException) { throw AsReferral(error); }
    }

    /// <summary>
    /// A billing failure that already carries a referral code passes through. Backend NotConfigured
    /// maps to NotConfigured, and Offline or InvalidResponse map to Offline. Anything else becomes
    /// Unavailable, including billing text such as "billing unavailable".
    /// </summary>
    private static BillingException AsReferral(Exception error) => error switch
    {
        BillingException failure when ReferralFailure.All.Contains(failure.Code) => failure,
        BackendException { Kind: BackendFailure.NotConfigured } => new BillingException(ReferralFailure.NotConfigured),
        BackendException { Kind: BackendFailure.Offline or BackendFailure.InvalidResponse } =>
            new BillingException(ReferralFailure.Offline),
        _ => new BillingException(ReferralFailure.Unavailable)
    };

    private async Task<ConfirmedBilling> ConfirmedAsync(JsonObject body, CancellationToken ct)
    {
        // Taken before the call, so RequestedAt marks a moment before the server produced the
        // status.
        var started = _session.Clock.GetTimestamp();
        var (json, accountId) = await CallAsync(body, ct).ConfigureAwait(false);
        return new ConfirmedBilling(WireJson.BillingStatus(json) ?? throw new BillingException("billing unavailable"), accountId, started);
    }

    /// <summary>action=checkout: returns the payment link after validating it.</summary>
    internal async Task<string> CheckoutAsync(string plan, string period, string currency, CancellationToken ct)
    {
        var (json, _) = await CallAsync(new JsonObject
        {
            ["action"] = "checkout", ["plan"] = plan, ["period"] = period, ["currency"] = currency
        }, ct).ConfigureAwait(false);
        var raw = CloudJson.String(json, "url") ?? throw new BillingException("billing unavailable");
        return CheckoutUrl(raw, plan, period, currency);
    }

    /// <summary>Checks the server-owned link against the product, currency and claim shape we expect.</summary>
    internal static string CheckoutUrl(string raw, string plan, string period, string currency)
    {
        // Any pair other than the three listed falls to the last id, so ("growth", "yearly") or an
        // unknown plan expects that product.
        var product = (plan, period) switch
        {
            ("pro", "monthly") => "prod_95279aa6ec",
            ("pro", "yearly") => "prod_9e872d6733",
            ("growth", "monthly") => "prod_19f26645a3",
            _ => "prod_2a0088d7e7"
        };
        // Only "usd" selects the first acquirer value; every other currency expects the second.
        var acquirer = currency == "usd" ? "stripe" : "cloudpayments";
        const string url = "https://payonline.one/quick?";
        // The link must begin with the fixed prefix, contain no '#' and use only characters
        // UrlCharacter allows.
        if (!raw.StartsWith(url, StringComparison.Ordinal) || raw.Contains('#') || !raw.All(UrlCharacter))
            throw new BillingException("invalid checkout link");
        // A '+' is escaped as "%2B" before parsing, so QueryItems sees it percent-encoded rather
        // than bare.
        var items = AccountService.QueryItems(raw[url.Length..].Replace("+", "%2B")).ToList();
        // The query needs exactly four '&'-separated pieces and four parsed items; a trailing '&'
        // gives five pieces and fails.
        if (raw[url.Length..].Split('&').Length != 4 || items.Count != 4) throw new BillingException("invalid checkout link");
        // Returns a value only when the name appears exactly once, so a missing or repeated
        // parameter yields null and fails the checks below.
        string? Named(string name)
        {
            var matches = items.Where(i => i.Item1 == name).ToList();
            return matches.Count == 1 ? matches[0].Item2 : null;
        }
        var claim = Named("sd_claim");
        // The claim must be exactly 64 characters of digits and lowercase a–f; uppercase hex
        // fails.
        var claimOk = claim is { Length: 64 } && claim.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
        if (Named("a") != acquirer || Named("p") != product || Named("currencies") != currency || claim is null || !claimOk)
            throw new BillingException("invalid checkout link");
        // The caller gets the raw string unchanged, not one rebuilt from the parsed items.
        return raw;
    }

    /// <summary>
    /// Spaces, quotes and non-ASCII characters fall outside this set; '#' is in it but is rejected
    /// separately in CheckoutUrl.
    /// </summary>
    private static bool UrlCharacter(char c) =>
        char.IsAsciiLetterOrDigit(c) || "-._~:/?#[]@!$&'()*+,;=%".Contains(c);

    /// <summary>
    /// Authenticated billing call. A rejected token is retried once with a
    /// refreshed one for the same account; any other failure is final.
    /// </summary>
    private async Task<(JsonObject Json, string AccountId)> CallAsync(JsonObject body, CancellationToken ct)
    {
        // The action decides the error mapping below; a body without one uses the empty string and
        // matches none of the special cases.
        var action = CloudJson.String(body, "action") ?? "";
        var restore = action == "restore";
        // Matches both "referral" and "referral-apply".
        var referral = action.StartsWith("referral", StringComparison.Ordinal);
        string? stale = null;
        // At most two attempts; the second happens only after a 401 on the first, with stale
        // holding the rejected token.
        for (var attempt = 0; attempt <= 1; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // TokenAsync receives null on the first attempt and the rejected token on the retry.
            var token = await _session.TokenAsync(stale, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (stale is not null)
            {
                // The replacement must belong to the same account.
                if (CloudSession.AccountId(stale) is not { } before || before != CloudSession.AccountId(token))
                    throw new BillingException("billing unavailable");
            }
            var response = await _session.FunctionAsync("billing", token, CloudJson.Content(body),
                TimeSpan.FromSeconds(15), 65536, ct).ConfigureAwait(false);
            var json = response.Json();
            var code = CloudJson.String(json, "code");
            switch (response.Status)
            {
                case 200:
                    // The actor is the account that actually signed this call,
                    // and it must still be the signed-in one.
                    var account = CloudSession.AccountId(token);
                    if (account is null || _session.CurrentAccountId != account)
                        throw new BillingException("billing unavailable");
                    return (json, account);
                case 401:
                    // One silent retry with a refreshed token.
                    if (attempt == 0) { stale = token; continue; }
                    throw new BillingException("billing unavailable");
                // For referral actions, 409, 429 and 503 pass on the server's code when it is a
                // known referral code and give Unavailable otherwise. This case sits above the
                // plain 409 so referral conflicts never reach that case.
                case 409 or 429 or 503 when referral:
                    throw new BillingException(code is not null && ReferralFailure.All.Contains(code) ? code : ReferralFailure.Unavailable);
                case 409:
                    // Checkout with "already-paid" gives "already subscribed", restore or activate
                    // with "claim-unavailable" gives "invalid restore code", and anything else
                    // gives "billing unavailable".
                    throw new BillingException(
                        action is "checkout" && code == "already-paid" ? "already subscribed"
                        : action is "restore" or "activate" && code == "claim-unavailable" ? "invalid restore code"
                        : "billing unavailable");
                case 403 when referral && code == ReferralFailure.SignInRequired:
                    throw new BillingException(ReferralFailure.SignInRequired);
                // Only restore treats 400 and 404 as a bad code; activate with the same status
                // falls to the default.
                case 400 or 404 when restore:
                    throw new BillingException("invalid restore code");
                // A 400 on a plain "referral" call falls to the default, which AsReferral then
                // turns into Unavailable.
                case 400 when action == "referral-apply":
                    throw new BillingException(ReferralFailure.InvalidCode);
                default:
                    throw new BillingException("billing unavailable");
            }
        }
        throw new BillingException("billing unavailable");
    }
}
