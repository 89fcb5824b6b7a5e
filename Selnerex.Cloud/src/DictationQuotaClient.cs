/*
 * Tracks a per-account dictation word quota against the "dictation-quota" backend function and
 * delivers each reservation's outcome to the server. Settlements (a commit with a word count, or a
 * release) are first written to a persisted journal keyed by account and operation id, then sent
 * in the background. Entries whose delivery fails stay in the journal and are retried after 5, 30
 * and 300 seconds, and StatusAsync flushes the signed-in account's entries before asking for
 * status. One lock object guards all journal, in-flight, confirmation and retry state. When the
 * backend is unreachable, a paid-period lease in the secret store lets reservations proceed
 * offline, and CallbackContext runs callbacks on the synchronization context captured when it was
 * created.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

public sealed partial class DictationQuotaClient
{
    /// <summary>
    /// Upper bound on committed word counts; Settlement.Commit clamps into 0..MaxWords, so
    /// Commit(12000) is journaled as "commit:10000".
    /// </summary>
    private const int MaxWords = 10000;
    /// <summary>
    /// State key of the persisted journal, shaped as { account: { OPERATION-ID: "commit:250" or
    /// "release" } }.
    /// </summary>
    const string JournalKey = "dictationQuota.settlement";
    private readonly CloudSession session;
    private readonly ISecretStore secrets;
    private readonly JsonState state;
    private readonly Func<bool> online;
    /// <summary>
    /// Guards pending, confirming, active, sending and retrying, which callers and background tasks
    /// touch concurrently.
    /// </summary>
    readonly object gate = new();
    readonly Dictionary<string, long> observedAt = new(StringComparer.Ordinal);
    readonly Dictionary<string, Dictionary<string, string>> pending;
    /// <summary>
    /// Accounts with a billing confirmation already running, so at most one runs per account.
    /// </summary>
    readonly HashSet<string> confirming = new(StringComparer.Ordinal);
    /// <summary>
    /// Operation ids that FlushAsync skips; Enqueue removes an id just before journaling its
    /// settlement.
    /// </summary>
    readonly HashSet<Guid> active = [];
    /// <summary>
    /// In-flight deliveries by operation id, so concurrent DeliverAsync calls for one id await the
    /// same send.
    /// </summary>
    readonly Dictionary<Guid, Task> sending = [];
    bool retrying;
    /// <summary>
    /// Optional callback that fetches confirmed billing; while it is null no background
    /// confirmation starts.
    /// </summary>
    internal Func<CancellationToken, Task<ConfirmedBilling>>? ConfirmBilling;

    internal DictationQuotaClient(CloudSession session, ISecretStore secrets,
        JsonState state, Func<bool> online)
    {
        this.session = session;
        this.secrets = secrets;
        this.state = state;
        this.online = online;
        // Restores entries left from an earlier run, and the retry loop starts only when some
        // exist.
        pending = LoadJournal();
        if (pending.Count > 0) ScheduleRetry();
    }

    /// <summary>
    /// Reads leniently: non-object accounts and non-string entries are skipped, and an account with
    /// no usable entries is dropped, so a partly malformed value still yields the rest.
    /// </summary>
    Dictionary<string, Dictionary<string, string>> LoadJournal()
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        if (state.Get(JournalKey) is not JsonObject raw) return result;
        foreach (var account in raw)
        {
            if (account.Value is not JsonObject values) continue;
            var items = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in values)
                if (item.Value is JsonValue { } value && value.TryGetValue(out string? journal))
                    items[item.Key] = journal;
            if (items.Count > 0) result[account.Key] = items;
        }
        return result;
    }

    /// <summary>
    /// Rewrites the whole journal from pending on every change; callers hold gate while it runs.
    /// </summary>
    void SaveJournal()
    {
        var root = new JsonObject();
        foreach (var account in pending)
        {
            var values = new JsonObject();
            foreach (var item in account.Value) values[item.Key] = item.Value;
            root[account.Key] = values;
        }
        state.Set(JournalKey, root);
    }

    public async Task<DictationQuotaStatus> StatusAsync(CancellationToken ct = default)
    {
        try
        {
            var (token, account) = await CredentialsAsync(ct).ConfigureAwait(false);
            // Delivers this account's pending settlements first so the status reflects them; a
            // malformed journal entry throws here and fails the call.
            await FlushAsync(account, ct).ConfigureAwait(false);
            return await RequestAsync("status", null, account, token, null, ct).ConfigureAwait(false);
        }
        catch (BackendException error) { throw Failure(error); }
    }

    /// <summary>
    /// Kinds without their own case become "unavailable: " followed by the kind.
    /// </summary>
    static QuotaException Failure(BackendException e) => e.Kind switch
    {
        BackendFailure.Offline => new("offline"),
        BackendFailure.Timeout => new("timeout"),
        BackendFailure.NotConfigured => new("not configured"),
        _ => new($"unavailable: {e.Kind}"),
    };

    public async Task<DictationReservation> ReserveAsync(
        Guid id, CancellationToken ct = default)
    {
        try
        {
            if (!online()) throw new BackendException(BackendFailure.Offline);
            return await ReserveOnlineAsync(id, ct).ConfigureAwait(false);
        }
        catch (BackendException error) when (error.Kind is BackendFailure.Offline
                                               or BackendFailure.Timeout)
        {
            // Offline or timed-out reserves fall back to the lease: if the offline account still
            // has a valid paid period, a locally built reservation with an allowed, unlimited
            // status of zero limit and zero use is returned instead of an error.
            if (session.OfflineAccountId is { } account && PaidOffline(account))
                return new(id, account, new(true, 0, 0, true), true, null);
            throw Failure(error);
        }
        catch (BackendException error) { throw Failure(error); }
    }

    /// <summary>
    /// An expired hold is never current; an offline-paid reservation, or any reservation while
    /// offline, needs an unlimited status and a still-valid lease; otherwise the reservation's
    /// account must still be the signed-in one.
    /// </summary>
    public bool IsCurrent(DictationReservation reservation)
    {
        if (reservation.HoldDeadline is { } deadline &&
            session.Clock.GetTimestamp() >= deadline)
            return false;
        if (reservation.OfflinePaid || !online())
            return reservation.Status.Unlimited && PaidOffline(reservation.Account);
        return session.CurrentAccountId == reservation.Account;
    }

    public void Settle(DictationReservation reservation, bool inserted, int words = 0)
    {
        // Offline-paid and disallowed reservations are never journaled or sent.
        if (reservation.OfflinePaid || !reservation.Status.Allowed) return;
        // Inserted text commits the clamped word count; otherwise the hold is released.
        Enqueue(inserted ? Settlement.Commit(words) : Settlement.Release,
            reservation.Id, reservation.Account);
    }

    async Task<(string Token, string Account)> CredentialsAsync(CancellationToken ct)
    {
        if (!online()) throw new BackendException(BackendFailure.Offline);
        var token = await session.TokenAsync(
            null, ct).ConfigureAwait(false);
        // The account id is read from the token itself; a token without one fails as an account
        // change.
        return (token, CloudSession.AccountId(token)
            ?? throw new QuotaException("account changed"));
    }

    async Task<DictationQuotaStatus> RequestAsync(string action, Guid? id,
        string account, string token, int? words, CancellationToken ct)
    {
        var started = session.Clock.GetTimestamp();
        // At most two attempts; the second happens only after a 401 on the first, with a refreshed
        // token.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            // Checked on every attempt because the token may have been refreshed or the user may
            // have switched accounts meanwhile.
            if (CloudSession.AccountId(token) != account ||
                session.CurrentAccountId != account)
                throw new QuotaException("account changed");
            var payload = new JsonObject { ["action"] = action };
            // Uses the same uppercase "D" format as the journal keys.
            if (id is { } id_) payload["operationId"] = id_.ToString("D").ToUpperInvariant();
            // Only commits carry words; a missing count is sent as 0.
            if (action == "commit") payload["words"] = words.GetValueOrDefault();
            var reply = await session.FunctionAsync("dictation-quota", token,
                CloudJson.Content(payload), TimeSpan.FromSeconds(4), 65536, ct)
                .ConfigureAwait(false);
            // An authorization rejection records a period with no plan and no end for this
            // account, stamped with the request's start time.
            if (reply.Status is 401 or 403)
                RecordPeriod(null, null, account, started);
            if (reply.Status == 401 && attempt == 1)
            {
                // The rejected token is passed to TokenAsync; if refreshing fails the call
                // surfaces as "http 401" with that status.
                try { token = await session.TokenAsync(token, ct) .ConfigureAwait(false); }
                catch (BackendException) { throw new QuotaException("http 401", 401); }
                continue;
            }
            var json = reply.Json();
            // SendSettlementAsync treats this exact message as terminal and drops the journal
            // entry.
            if (reply.Status == 409 && CloudJson.String(json, "code") == "operation-unavailable")
                throw new QuotaException("operation-unavailable");
            if (reply.Status != 200)
                throw new QuotaException($"http {reply.Status}", reply.Status);
            // All four fields must be present with the right types and limit and used must not be
            // negative, otherwise the reply is rejected as invalid.
            if (CloudJson.Bool(json, "allowed") is not { } allowed ||
                CloudJson.Int(json["limit"]) is not { } limit ||
                CloudJson.Int(json["used"]) is not { } used ||
                CloudJson.Bool(json, "unlimited") is not { } unlimited)
                throw new QuotaException("invalid response");
            if (limit < 0 || used < 0) throw new QuotaException("invalid response");
            var status = new DictationQuotaStatus(allowed, limit, used, unlimited);
            // Anything short of allowed-and-unlimited records an empty period; an allowed,
            // unlimited reply to reserve or status may start a background billing check instead.
            if (!unlimited || !allowed)
                RecordPeriod(null, null, account, started);
            else if (action is "reserve" or "status")
                ConfirmPaidPeriodIfNeeded(account);
            return status;
        }
        throw new QuotaException("http 401", 401);
    }

    internal void RecordBilling(ConfirmedBilling confirmed)
    {
        // Ignored when the signed-in account changed after the billing was requested.
        if (session.CurrentAccountId != confirmed.AccountId) return;
        RecordPeriod(confirmed.Plan, confirmed.CurrentPeriodEnd,
            confirmed.AccountId, confirmed.RequestedAt);
    }

    static string LeaseKey(string account) => $"paidUntil.{account}";
    static string RevokedKey(string account) => $"dictationQuota.paidUntil.{account}.revoked";
    long NowMs() => session.Clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// End is in Unix milliseconds and must be strictly after now, so end == now already counts as
    /// expired.
    /// </summary>
    static bool Valid(string? plan, long? end, long now) =>
        plan is "pro" or "growth" && end is { } value && value > now;

    /// <summary>
    /// A lease that fails to parse, has another plan or has expired sets the revoked flag and
    /// deletes the secret, so later calls return false from the flag check without reading the
    /// secret store.
    /// </summary>
    bool PaidOffline(string account)
    {
        var key = LeaseKey(account);
        if (CloudJson.Bool(state.Get(RevokedKey(account))) == true ||
            session.OfflineAccountId != account ||
            secrets.Get(key) is not { } raw)
            return false;
        try
        {
            if (JsonNode.Parse(raw) is JsonObject value &&
                Valid(CloudJson.String(value, "plan"),
                      CloudJson.Int64(value["currentPeriodEnd"]), NowMs()))
                return true;
        }
        catch (System.Text.Json.JsonException) { }
        state.Set(RevokedKey(account), true);
        secrets.Remove(key);
        return false;
    }

    /// <summary>
    /// Starts only when no valid lease exists and a callback is set; failures are swallowed, and
    /// finally unmarks the account so a later reply can try again.
    /// </summary>
    void ConfirmPaidPeriodIfNeeded(string account)
    {
        if (PaidOffline(account) || ConfirmBilling is not { } confirm) return;
        lock (gate) if (!confirming.Add(account)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (!online()) return;
                RecordBilling(await confirm(CancellationToken.None).ConfigureAwait(false));
            }
            catch (Exception) { }
            finally { lock (gate) confirming.Remove(account); }
        });
    }

    /// <summary>
    /// Round-trips through journal text: Commit(250) gives "commit:250", Release gives "release".
    /// </summary>
    sealed record Settlement(string Action, int? Words)
    {
        internal static Settlement Commit(int words) =>
            new("commit", Math.Clamp(words, 0, MaxWords));
        internal static readonly Settlement Release = new("release", null);

        internal string Journal => Words is { } value ? $"{Action}:{value}" : Action;

        internal static Settlement? From(string journal)
        {
            // "commit" alone becomes Commit(0), "commit:-3" clamps to Commit(0), while
            // "commit:abc", "release:5" and unknown actions give null, which FlushAsync reports as
            // an invalid journal.
            var parts = journal.Split(':', 2);
            if (parts[0] is not ("reserve" or "commit" or "release" or "status"))
                return null;
            if (parts.Length == 2)
                return parts[0] == "commit" && int.TryParse(parts[1], out int value)
                    ? Commit(value) : null;
            return parts[0] == "commit" ? Commit(0) : new(parts[0], null);
        }
    }

    /// <summary>
    /// A later settlement for the same id overwrites the earlier entry; the journal is saved at
    /// once.
    /// </summary>
    void Journal(string account, Guid id, string journal)
    {
        if (!pending.TryGetValue(account, out var items))
            pending[account] = items = new(StringComparer.Ordinal);
        items[Key(id)] = journal;
        SaveJournal();
    }
    static string Key(Guid id) => id.ToString("D").ToUpperInvariant();

    void Enqueue(Settlement settlement, Guid id, string account)
    {
        // Journaling under the lock happens before the background send, so a crash or failed send
        // leaves the entry for a flush or the retry loop; any delivery failure schedules a retry.
        lock (gate)
        {
            active.Remove(id);
            Journal(account, id, settlement.Journal);
        }
        _ = Task.Run(async () =>
        {
            try { await DeliverAsync(settlement, id, account, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { ScheduleRetry(); }
        });
    }

    async Task FlushAsync(string account, CancellationToken ct)
    {
        List<KeyValuePair<string, string>> staged;
        // Snapshot taken under the lock so entries can be delivered without holding it across
        // awaits.
        lock (gate) staged = pending.TryGetValue(account, out var items)
            ? [.. items] : [];
        foreach (var pair in staged)
        {
            if (!Guid.TryParse(pair.Key, out var id)
                || Settlement.From(pair.Value) is not { } settlement)
                throw new QuotaException("invalid journal");
            lock (gate) if (active.Contains(id)) continue;
            // Deliveries run one at a time; the first failure throws and stops the rest of the
            // flush.
            await DeliverAsync(settlement, id, account, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Caller holds gate; removing an account's last entry removes the account too, so
    /// pending.Count can reach zero and stop the retry loop.
    /// </summary>
    void Forget(Guid id, string account)
    {
        if (!pending.TryGetValue(account, out var items)) return;
        items.Remove(Key(id));
        if (items.Count == 0) pending.Remove(account);
        SaveJournal();
    }

    async Task DeliverAsync(Settlement settlement, Guid id, string account,
        CancellationToken ct)
    {
        Task task;
        lock (gate)
        {
            // Joins an existing send; otherwise sends only if the journaled entry for this id
            // still equals this settlement, so a stale or already forgotten settlement returns
            // without a request.
            if (sending.TryGetValue(id, out var existing)) task = existing;
            else if (!pending.TryGetValue(account, out var items)
                || !items.TryGetValue(Key(id), out var current)
                || current != settlement.Journal) return;
            else task = sending[id] = Task.Run(() =>
                SendSettlementAsync(settlement, id, account));
        }
        // Cancellation ends only this caller's wait; the shared send keeps running.
        await task.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The entry is forgotten only after an allowed reply or the terminal "operation-unavailable";
    /// any other failure propagates and leaves it journaled, and finally frees the id for a later
    /// send.
    /// </summary>
    async Task SendSettlementAsync(Settlement settlement, Guid id, string account)
    {
        try
        {
            if (!online()) throw new BackendException(BackendFailure.Offline);
            var token = await session.TokenAsync(null, CancellationToken.None).ConfigureAwait(false);
            try
            {
                var result = await RequestAsync(settlement.Action, id, account, token,
                    settlement.Words, CancellationToken.None).ConfigureAwait(false);
                if (!result.Allowed) throw new QuotaException("invalid response");
            }
            catch (QuotaException error) when (error.Message == "operation-unavailable")
            {
                session.Log("quota: discarded terminal settlement");
            }
            lock (gate) Forget(id, account);
        }
        finally { lock (gate) sending.Remove(id); }
    }

    /// <summary>
    /// Only one loop runs at a time: it waits 5, 30, then 300 seconds on session.Clock, stops once
    /// the journal is empty or after one flush of the signed-in account completes, and gives up
    /// after the third failure; other accounts' entries are not flushed here.
    /// </summary>
    void ScheduleRetry()
    {
        lock (gate) { if (retrying) return; retrying = true; }
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var seconds in new[] { 5, 30, 300 })
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds), session.Clock)
                        .ConfigureAwait(false);
                    lock (gate) if (pending.Count == 0) return;
                    try
                    {
                        var (_, account) = await CredentialsAsync(CancellationToken.None).ConfigureAwait(false);
                        await FlushAsync(account, CancellationToken.None).ConfigureAwait(false);
                        return;
                    }
                    catch (Exception)
                    {
                        // Keep retrying while settlements remain staged.
                    }
                }
            }
            finally { lock (gate) retrying = false; }
        });
    }
}

internal sealed class CallbackContext
{
    /// <summary>
    /// The context current when the instance is created; callbacks are routed to it.
    /// </summary>
    readonly SynchronizationContext? context = SynchronizationContext.Current;
    internal void Post(Action action)
    {
        // Runs inline when no context was captured or the caller is already on it; otherwise
        // queues the action without waiting.
        if (context == null || SynchronizationContext.Current == context) { action(); return; }
        context.Post(static state => ((Action)state!)(), action);
    }

    internal T Invoke<T>(Func<T> func)
    {
        // Same inline shortcut; otherwise blocks on Send, captures any exception inside the
        // callback and rethrows it on the calling thread.
        if (context == null || SynchronizationContext.Current == context) return func();
        var result = default(T)!;
        Exception? failure = null;
        context.Send(_ =>
        {
            try { result = func(); }
            catch (Exception error) { failure = error; }
        }, null);
        if (failure is not null) throw failure;
        return result;
    }
}
