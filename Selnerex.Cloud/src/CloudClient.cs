using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>What the host hands the engine: where its files live, the UI language, the live
/// dictionary and the callbacks for everything the engine cannot do on its own.</summary>
public sealed class CloudOptions
{
    /// <summary>Optional sink for Selnerex's verbose process log.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Whether the network is worth touching.</summary>
    public Func<bool>? IsOnline { get; init; }

    public string DataDirectory { get; init; } = CloudServices.DefaultDirectory;
    public Func<string> Language { get; init; } = () => "en";
    public Func<JsonObject> ReadLists { get; init; } = () => [];
    public Action<JsonObject> ApplyPatch { get; init; } = _ => { };
    /// <summary>The dashboard offers copy explicitly; the engine never writes the clipboard on
    /// its own (which would clobber the user's).</summary>
    public Action<string> CopyText { get; init; } = _ => { };
    /// <summary>
    /// With this default, an email share always answers "share unavailable".
    /// </summary>
    public Func<string, bool> OpenUrl { get; init; } = _ => false;
    public Func<string, byte[], Task<bool>> SaveFile { get; init; } = (_, _) => Task.FromResult(false);
}

/// <summary>The billing + referral bridge: forwards the billing and referral verbs to
/// <see cref="BillingClient"/> behind this device's own session. Failures come back as error
/// codes, and a view that detaches cancels every in-flight request it owns with its own slot
/// freed.</summary>
public sealed partial class BillingBridge
{
    /// <summary>The horizon cache kept between sessions: the last confirmed plan status,
    /// replayed through the sanitiser on the way out. Bound to the account it was seen for; a
    /// different account forgets it.</summary>
    private const string RememberedKey = "rememberedBilling";

    private readonly CloudSession session;
    private readonly BillingClient billing;
    private readonly DictationQuotaClient quota;
    private readonly JsonState state;
    private readonly Func<string> lang;
    private readonly Action<string> copyText;
    private readonly Func<string, bool> openUrl;
    private readonly CallbackContext callbacks;

    /// <summary>The mutation request in flight, if any: guards billingCheckout/Restore and
    /// referralApply against running concurrently. Serialised under <see cref="gate"/>.</summary>
    private Guid? mutation;

    /// <summary>The referral link the dashboard was shown, so later actions on the same page
    /// answer from memory; null until one is learned.</summary>
    private string? referralLink;

    /// <summary>
    /// Guards mutation, tasks and referralLink.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Maps each role to its requests by id. A role's entry exists only while it has requests in
    /// flight and is removed when its last one ends.
    /// </summary>
    private readonly Dictionary<string, Dictionary<Guid, CancellationTokenSource>> tasks = new(StringComparer.Ordinal);

    internal BillingBridge(
        CloudSession session, BillingClient billing, DictationQuotaClient quota, JsonState state,
        Func<string> lang, Action<string> copyText, Func<string, bool> openUrl,
        CallbackContext callbacks)
    {
        this.session = session;
        this.billing = billing;
        this.quota = quota;
        this.state = state;
        this.lang = lang;
        this.copyText = copyText;
        this.openUrl = openUrl;
        this.callbacks = callbacks;
    }

    /// <summary>The account id in effect, server first, then the offline one.</summary>
    private string? CurrentAccountId() => session.CurrentAccountId ?? session.OfflineAccountId;

    /// <summary>The remembered horizon, re-sanitised on the way out, or null when none was kept
    /// for the matching, still signed-in account. An unreadable or foreign remembrance is
    /// forgotten on the spot.</summary>
    public JsonObject? RememberedBilling()
    {
        var node = state.Get(RememberedKey);
        if (node is null) return null;

        // Any shape that fails, or a status the sanitiser rejects, drops the entry at once.
        if (node is not JsonObject remembered
            || CloudJson.String(remembered, "accountID") is not { } accountId
            || remembered["status"] is not JsonObject raw
            || WireJson.BillingStatus(raw) is not { } status)
        {
            ForgetBilling("unreadable");
            return null;
        }

        // While signed out, the remembrance is withheld but kept, so it comes back when the same
        // account signs in again.
        if (CurrentAccountId() is not { } current) return null;
        if (current != accountId)
        {
            ForgetBilling("account changed");
            return null;
        }
        return status;
    }

    /// <summary>Keeps a sanitised status as the horizon for its account. No-op when the account
    /// has already changed under the request.</summary>
    private void RememberBilling(JsonObject status, string accountId)
    {
        var current = CurrentAccountId();
        // Only a different signed-in account blocks storing; with nobody signed in, the status is
        // still kept for its account.
        if (current is not null && current != accountId) return;
        state.Set(RememberedKey, new JsonObject
        {
            ["accountID"] = accountId,
            ["status"] = status.DeepClone()
        });
    }

    /// <summary>Drops the remembered horizon. Safe to call repeatedly.</summary>
    internal void ForgetBilling(string reason)
    {
        // The check makes repeated calls no-ops, so the log line appears once per drop.
        if (!state.Contains(RememberedKey)) return;
        state.Remove(RememberedKey);
        session.Log("billing: remembered plan forgotten (" + reason + ")");
    }

    /// <summary>Cancels, and frees the slots of, every billing/referral request this view owns.</summary>
    public void Cancel(string role)
    {
        List<CancellationTokenSource> doomed;
        lock (gate)
        {
            if (!tasks.Remove(role, out var mine)) return;
            doomed = [.. mine.Values];
            // A detached view gives up the mutation slot at once, so another view can start a
            // purchase while this one is still unwinding. The finally block only clears the slot
            // when it still holds its own id, so it cannot free a newer request.
            if (mutation is { } id && mine.ContainsKey(id)) mutation = null;
        }
        // Cancel runs outside the lock so that callbacks registered on these tokens never run
        // while gate is held.
        foreach (var source in doomed) source.Cancel();
    }

    /// <summary>The billing and referral verbs. Validation happens here, in one place, and fails
    /// identically for both views; the transport then owns exactly one outcome per request. An
    /// open view with a signed-out session is answered as not-configured and never touches the
    /// network.</summary>
    public async Task<(JsonNode? Data, string? Error)> HandleBilling(string role, string cmd, JsonObject args)
    {
        args ??= [];
        // Routes every verb with the referral prefix to ReferralAsync; all others go to
        // BillingAsync.
        var referral = cmd.StartsWith("referral", StringComparison.Ordinal);

        string? plan = null, period = null, currency = null;
        string? code = null;
        string? via = null, to = null;

        switch (cmd)
        {
            case "billingCheckout":
                plan = CloudJson.String(args, "plan");
                period = CloudJson.String(args, "period");
                currency = CloudJson.String(args, "currency");
                if (plan is not ("pro" or "growth") || period is not ("monthly" or "yearly") || currency is not ("usd" or "rub"))
                    return (null, CloudCommandException.BadArguments(cmd).Message);
                break;
            case "billingRestore":
                // The code is trimmed first, so a whitespace-only code is rejected like an empty
                // one.
                var restored = CloudJson.String(args, "code")?.Trim();
                code = restored;
                if (string.IsNullOrEmpty(code)) return (null, CloudCommandException.BadArguments(cmd).Message);
                break;
            case "referralApply":
                var applied = CloudJson.String(args, "code") is { } rawCode ? Referrals.Code(rawCode) : null;
                code = applied;
                // A code that Referrals.Code turns into null counts as bad arguments.
                if (code is null) return (null, CloudCommandException.BadArguments(cmd).Message);
                break;
            case "referralShare":
                via = CloudJson.String(args, "via");
                if (via is not ("copy" or "share" or "email")) return (null, CloudCommandException.BadArguments(cmd).Message);
                if (via == "email")
                {
                    // A missing or JSON-null "to" is rejected, and only the email route needs an
                    // address.
                    var address = args["to"] is null ? null : CloudJson.String(args, "to")?.Trim();
                    if (address is null || !Referrals.IsEmailAddress(address)) return (null, CloudCommandException.BadArguments(cmd).Message);
                    to = address;
                }
                break;
            case "billingStatus":
            case "referralStatus":
                break;
            default:
                return (null, CloudCommandException.Unknown(cmd).Message);
        }

        // This check comes after validation, so bad arguments fail the same way signed in or out.
        // Referral verbs answer "not-configured", billing verbs "billing unavailable".
        if (!session.IsConfigured)
        {
            return (null, referral ? "not-configured" : "billing unavailable");
        }

        var requestId = Guid.NewGuid();
        var source = new CancellationTokenSource();
        lock (gate)
        {
            // Checkout, restore and apply share one slot across all views. A second one is refused
            // with "billing busy", and its unregistered source is disposed on the spot.
            if (cmd is "billingCheckout" or "billingRestore" or "referralApply")
            {
                if (mutation is not null)
                {
                    source.Dispose();
                    return (null, "billing busy");
                }
                mutation = requestId;
            }
            if (!tasks.TryGetValue(role, out var mine))
                tasks[role] = mine = [];
            mine[requestId] = source;
        }

        try
        {
            if (referral)
                return await ReferralAsync(cmd, code, via, to, source.Token).ConfigureAwait(false);
            return await BillingAsync(cmd, code, plan, period, currency, source.Token).ConfigureAwait(false);
        }
        finally
        {
            lock (gate)
            {
                if (tasks.TryGetValue(role, out var mine))
                {
                    mine.Remove(requestId);
                    if (mine.Count == 0) tasks.Remove(role);
                }
                // Another view may already own the slot after a Cancel, so the slot is cleared
                // only when it still holds this request's id.
                if (mutation == requestId) mutation = null;
            }
            source.Dispose();
        }
    }

    /// <summary>The free allowance (limit, used) of the account still signed in, or null when it
    /// is unlimited, the account changed under the request, or the reading failed. Only a
    /// cancellation of the request itself propagates.</summary>
    private async Task<(int Limit, int Used)?> FreeQuotaAsync(string account, CancellationToken ct)
    {
        try
        {
            // The account is checked before and after the read, so a sign-out or switch during the
            // await gives null rather than another account's numbers.
            if (session.CurrentAccountId != account) return null;
            var status = await quota.StatusAsync(ct).ConfigureAwait(false);
            if (status.Unlimited || session.CurrentAccountId != account) return null;
            return (status.Limit, status.Used);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<(JsonNode? Data, string? Error)> ReferralAsync(
        string cmd, string? code, string? via, string? to, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            switch (cmd)
            {
                case "referralStatus":
                {
                    var overview = await billing.ReferralStatusAsync(ct).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // Read under gate because share requests read it concurrently. A status
                    // without a link resets it to null, so the next share reads it again.
                    lock (gate) referralLink = CloudJson.String(overview, "link");
                    var referrals = overview["referrals"] as JsonArray;
                    var rewarded = referrals?.Count(r => CloudJson.Bool(r as JsonObject, "rewarded") == true) ?? 0;
                    session.Log($"referral: status, {referrals?.Count ?? 0} referrals, {rewarded} rewarded");
                    return (overview, null);
                }
                case "referralApply":
                {
                    var confirmed = await billing.ReferralApplyAsync(code!, ct).ConfigureAwait(false);
                    // The allowance is recorded before the cancellation check because the server
                    // has already applied the code, even if the view detached meanwhile.
                    quota.RecordBilling(confirmed);
                    ct.ThrowIfCancellationRequested();
                    session.Log("referral: a friend's code applied (plan " + confirmed.Plan + ")");
                    // A JsonNode can have only one parent, so the caller gets a copy rather than
                    // the confirmed node.
                    return (confirmed.Status.DeepClone(), null);
                }
                default:
                {
                    string? link;
                    lock (gate) link = referralLink;
                    if (link is null)
                    {
                        // The share can be armed from a page that never called status: the link
                        // is still one read away.
                        var overview = await billing.ReferralStatusAsync(ct).ConfigureAwait(false);
                        // A status without a link fails the share as "unavailable".
                        link = CloudJson.String(overview, "link") ?? throw new BillingException("unavailable");
                        lock (gate) referralLink = link;
                    }
                    // Checked after the link read so a detached view never touches the clipboard
                    // or the mailer.
                    ct.ThrowIfCancellationRequested();

                    switch (via)
                    {
                        case "copy":
                        case "share":
                            // "copy" and "share" both put the link on the clipboard.
                            callbacks.Invoke(() => { copyText(link); return true; });
                            break;
                        default:
                        {
                            var (subject, body) = Invite(link, callbacks.Invoke(lang));
                            // An unregistered or sandboxed default mailer reads as a refused open.
                            if (!callbacks.Invoke(() => openUrl(Mailto(to!, subject, body))))
                            {
                                session.Log("referral: share (" + via + ") unavailable");
                                return (null, "share unavailable");
                            }
                            break;
                        }
                    }
                    session.Log("referral: shared (" + via + ")");
                    return (null, null);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Every cancellation that reaches here is reported as "view detached".
            return (null, "view detached");
        }
        catch (Exception ex)
        {
            // Only codes listed in ReferralFailure.All reach the view; any other failure reads as
            // "unavailable".
            var code2 = ex is BillingException be && ReferralFailure.All.Contains(be.Code) ? be.Code : "unavailable";
            session.Log($"referral: {cmd} failed ({code2})");
            return (null, code2);
        }
    }

    /// <summary>The prepared invite in the UI language: a subject and a body that carries the
    /// owner's link.</summary>
    internal static (string Subject, string Body) Invite(string link, string lang)
        => lang == "ru"
            ? ("Месяц Selnerex Pro в подарок",
               "Я диктую на компьютере с Selnerex: зажимаю клавишу, говорю – и готовый текст появляется там, где курсор. Дарю вам месяц Pro:\n\n" + link + "\n")
            : ("A free month of Selnerex Pro",
               "I dictate on my PC with Selnerex: hold a key, speak, and clean text appears where the cursor is. Here is a free month of Pro for you:\n\n" + link + "\n");

    /// <summary>The mailto link: the address is percent-encoded but keeps its @, the subject and
    /// the body are percent-encoded, and the body's line breaks are folded to CRLF.</summary>
    internal static string Mailto(string to, string subject, string body)
    {
        string Path(string value) => Uri.EscapeDataString(value).Replace("%40", "@");
        // CRLF is folded to LF first so existing CRLF pairs are not doubled: "a\r\nb\nc" becomes
        // "a\nb\nc", then "a\r\nb\r\nc", sent as "a%0D%0Ab%0D%0Ac".
        string Parameter(string value) =>
            Uri.EscapeDataString(value.Replace("\r\n", "\n").Replace("\n", "\r\n"));

        return "mailto:" + Path(to) + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Parameter(body);
    }
}
