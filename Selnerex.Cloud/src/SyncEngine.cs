/*
 * Keeps this PC's lists and the account's server copy in step by calling the backend function
 * "sync" with pull and push requests. RunAsync admits one run at a time. PerformAsync picks a
 * first sync or an incremental loop. Both go through PullAllAsync, ApplyPulled and
 * PushAndRepeatAsync, which hands each request to CallAsync. Progress is kept in a per-account
 * SyncRecord in JsonState, and saves and local patches are checked against a generation counter
 * that Pause and Forget bump. Failures become status codes in Fail, which may schedule a retry
 * through Schedule; the periodic timer also calls RunAsync.
 */
namespace Selnerex.Cloud;
using System.Text.Json.Nodes;

/// <summary>Runs the account's sync on this PC.</summary>
public sealed partial class SyncEngine
{
    /// <summary>
    /// Debounce for edits: each ListsChanged call replaces the pending run, so a run starts 3
    /// seconds after the last edit.
    /// </summary>
    internal static readonly TimeSpan EditDelay = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan PeriodicInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// PullLimit is the page size sent with each pull request, and MaxPages caps the pages in one
    /// PullAllAsync call. Together they allow up to 100 × 500 = 50,000 items per pull if the server
    /// honours the limit.
    /// </summary>
    internal const int PullLimit = 500;
    internal const int MaxPages = 100;
    /// <summary>
    /// Cap on push-then-pull rounds in PushAndRepeatAsync, so a server that keeps asking for pulls
    /// cannot loop a run forever.
    /// </summary>
    internal const int MaxRounds = 3;

    private readonly CloudSession session;
    private readonly JsonState state;
    private readonly Func<JsonObject> readLists;
    private readonly Action<JsonObject> applyPatch;
    private readonly CallbackContext callbacks;
    /// <summary>
    /// Guards running, rerun, scheduled, periodic, lastError, backoff, lastRunConflicts and
    /// generation, and makes the generation check plus save in SaveCurrent and MayPush atomic.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Returns null when nobody is signed in. With these defaults the engine stays inert until the
    /// host replaces them.
    /// </summary>
    internal Func<string> Account = () => null;
    internal Func<bool> CanSync = () => false;

    internal Action OnChange;
    internal Action OnSessionProblem;

    /// <summary>
    /// The task of the run in progress, or null. Callers arriving during a run await it instead of
    /// starting a second one.
    /// </summary>
    private Task<string> running;
    /// <summary>
    /// Set when a run was requested while another was in progress. The finishing run then schedules
    /// one retry after 500 ms, so changes made during the run still get pushed.
    /// </summary>
    private bool rerun;
    private CancellationTokenSource scheduled;
    private CancellationTokenSource periodic;
    /// <summary>
    /// True while a pulled patch is written into the lists, so ListsChanged does not schedule a run
    /// for the engine's own writes.
    /// </summary>
    private volatile bool applying;
    /// <summary>
    /// Retry delay for offline and unavailable failures. It grows in Fail and is reset on success
    /// and by Forget.
    /// </summary>
    private TimeSpan backoff;
    private string lastError;
    private int lastRunConflicts;

    /// <summary>
    /// Bumped by Pause and Forget. A run captures the value at its start, and any mismatch later
    /// makes it stop before saving or patching.
    /// </summary>
    private long generation;

    internal SyncEngine(CloudSession session, JsonState state, Func<JsonObject> readLists, Action<JsonObject> applyPatch, CallbackContext callbacks)
    {
        this.session = session;
        this.state = state;
        this.readLists = readLists;
        this.applyPatch = applyPatch;
        this.callbacks = callbacks;
    }

    /// <summary>
    /// One record per account, so switching accounts on the same PC does not mix cursors or bases.
    /// </summary>
    private static string RecordKey(string account) { return "sync.record." + account; }

    /// <summary>
    /// Callers handle a null result as "no record yet", which makes PerformAsync do a first sync.
    /// </summary>
    internal SyncRecord Load(string account) { return SyncRecord.From(state.Get(RecordKey(account))); }

    internal void Save(SyncRecord record, string account) { state.Set(RecordKey(account), record.Json()); }

    private SyncListsModel Lists()
    {
        // A null result from the callback is treated as empty lists.
        JsonObject raw = callbacks.Invoke(readLists) ?? new JsonObject();
        return SyncListsModel.From(raw);
    }

    private void Changed() { OnChange?.Invoke(); }

    /// <summary>
    /// Status precedence: "off" without an account, then "syncing", "paused", the last run's error
    /// code, and finally "planRequired" when CanSync is false. For example, a paused account that
    /// also has a stored error reports "paused".
    /// </summary>
    public JsonObject State()
    {
        string account = Account();
        if (account == null) return WireJson.SyncState("off", null, null, 0, 0);
        SyncRecord record = Load(account);
        string status = "idle";
        string code = null;
        bool running;
        string last;
        // Both fields are read under one lock so the status reflects a single moment.
        lock (gate) { running = this.running != null; last = lastError; }
        if (running) status = "syncing";
        else if (record != null && record.Paused) status = "paused";
        else if (last != null) { status = "error"; code = last; }
        else if (!CanSync.Invoke()) { status = "error"; code = "planRequired"; }
        return WireJson.SyncState(status, code, record?.LastSyncedAt, record?.Conflicts ?? 0, record?.Rejected.Count ?? 0);
    }

    /// <summary>
    /// Deletes the account's record and bumps the generation, so an in-flight run stops at its next
    /// check without writing the record back. The periodic timer keeps running.
    /// </summary>
    internal void Forget(string account)
    {
        lock (gate)
        {
            generation++;
            state.Remove(RecordKey(account));
            CancelScheduled();
            lastError = null;
            backoff = TimeSpan.Zero;
        }
        session.Log("sync: this PC's sync state of an account was forgotten");
        Changed();
    }

    /// <summary>
    /// Replaces the record with a bare paused one, discarding cursor and bases. A later Manual run
    /// therefore starts over with a first sync.
    /// </summary>
    internal void Pause()
    {
        string account = Account();
        if (account == null) return;
        lock (gate)
        {
            generation++;
            Save(new SyncRecord { Paused = true }, account);
            CancelScheduled();
        }
        session.Log("sync: paused (this PC's data was deleted)");
        Changed();
    }

    /// <summary>
    /// Throws OperationCanceledException, which PerformAsync reports as "cancelled", when Pause or
    /// Forget happened since the run began.
    /// </summary>
    private void EnsureCurrent(long run)
    {
        lock (gate) { if (generation != run) throw new OperationCanceledException("sync: paused or forgotten meanwhile"); }
    }

    /// <summary>
    /// The check and the save share one lock, so a Pause or Forget cannot slip between them and be
    /// overwritten by a stale record.
    /// </summary>
    private void SaveCurrent(SyncRecord record, string account, long run)
    {
        lock (gate)
        {
            if (generation != run) throw new OperationCanceledException("sync: paused or forgotten meanwhile");
            Save(record, account);
        }
    }

    /// <summary>
    /// Ignored while the engine is applying its own patch, when signed out, or without a plan.
    /// </summary>
    public void ListsChanged()
    {
        if (applying || Account() == null || !CanSync()) return;
        Schedule(EditDelay, Reason.Edit);
    }

    /// <summary>
    /// Callers hold gate while calling this.
    /// </summary>
    private void CancelScheduled()
    {
        scheduled?.Cancel(); scheduled?.Dispose(); scheduled = null;
    }

    /// <summary>
    /// Only one delayed run can be pending: a new call cancels the previous one. The delay runs on
    /// session.Clock, so a test clock can drive it.
    /// </summary>
    internal void Schedule(TimeSpan delay, Reason reason)
    {
        CancellationTokenSource source;
        lock (gate)
        {
            CancelScheduled();
            source = scheduled = new CancellationTokenSource();
        }
        CancellationToken token = source.Token;
        // A cancelled delay throws on await, and that exception is swallowed below. A zero delay
        // completes at once.
        Task wait = delay > TimeSpan.Zero ? Task.Delay(delay, session.Clock, token) : Task.CompletedTask;
        _ = Task.Run(async () =>
        {
            try
            {
                await wait.ConfigureAwait(false);
                // Covers a cancel that lands after the delay finished but before the run starts.
                if (token.IsCancellationRequested) return;
                await RunAsync(reason).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// A second call does nothing while the timer exists. A run happens only after each full
    /// 15-minute interval, and only while signed in with a plan. The loop ends when StopPeriodic
    /// cancels the token.
    /// </summary>
    internal void StartPeriodic()
    {
        CancellationTokenSource source;
        lock (gate)
        {
            if (periodic != null) return;
            source = periodic = new CancellationTokenSource();
        }
        CancellationToken token = source.Token;
        Task first = Task.Delay(PeriodicInterval, session.Clock, token);
        _ = Task.Run(async () =>
        {
            try
            {
                Task next = first;
                while (true)
                {
                    await next.ConfigureAwait(false);
                    if (Account() != null && CanSync()) await RunAsync(Reason.Timer).ConfigureAwait(false);
                    next = Task.Delay(PeriodicInterval, session.Clock, token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    internal void StopPeriodic()
    {
        lock (gate) { periodic?.Cancel(); periodic?.Dispose(); periodic = null; }
    }

    /// <summary>
    /// Stops both the periodic timer and any pending delayed run. A run already in progress
    /// continues.
    /// </summary>
    internal void Stop()
    {
        StopPeriodic();
        lock (gate) CancelScheduled();
    }

    /// <summary>
    /// Returns a status code: "synced", "cancelled", "notConfigured", "signInRequired",
    /// "planRequired", "offline", "unavailable" or "rateLimited". For example, an edit arriving
    /// mid-run sets rerun, receives the current run's result, and a Retry run follows 500 ms later.
    /// </summary>
    internal async Task<string> RunAsync(Reason reason)
    {
        Task<string> busy;
        lock (gate) { busy = running; if (busy != null) rerun = true; }
        if (busy != null) return await busy.ConfigureAwait(false);
        if (!session.IsConfigured) return "notConfigured";
        string account = Account();
        if (account == null) return "signInRequired";
        if (!CanSync())
        {
            lock (gate) lastError = "planRequired";
            Changed();
            return "planRequired";
        }
        // Automatic runs skip a paused account and report "synced". Only a Manual run resumes it.
        if (reason != Reason.Manual && Load(account)?.Paused == true) return "synced";

        // Continuations run asynchronously so callers awaiting this task do not execute inline
        // inside SetResult.
        TaskCompletionSource<string> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        long run = 0;
        bool pausedNow = false;
        lock (gate)
        {
            // Checked again under the lock because another caller may have started a run or paused
            // since the first check.
            if (running != null) { rerun = true; busy = running; }
            else if (reason != Reason.Manual && Load(account)?.Paused == true) pausedNow = true;
            else { CancelScheduled(); running = done.Task; run = generation; }
        }
        if (busy != null) return await busy.ConfigureAwait(false);
        if (pausedNow) return "synced";

        // Lets listeners see the "syncing" state.
        Changed();
        string result;
        // PerformAsync handles its own failures. An escape here still yields "unavailable" so the
        // running slot is always released.
        try { result = await Task.Run(() => PerformAsync(account, reason, run)).ConfigureAwait(false); }
        catch (Exception) { result = "unavailable"; }
        bool again;
        // Clears the slot before completing the task, so State no longer reports "syncing" once
        // waiters resume.
        lock (gate) { running = null; again = rerun; rerun = false; }
        done.SetResult(result);
        Changed();
        if (again) Schedule(TimeSpan.FromMilliseconds(500), Reason.Retry);
        return result;
    }

    /// <summary>
    /// Chooses a first sync when there is no record or the record is paused, and otherwise the
    /// incremental loop. It then stamps the record with the time and this run's conflict count.
    /// </summary>
    private async Task<string> PerformAsync(string account, Reason reason, long run)
    {
        long started = session.Clock.GetTimestamp();
        // PushDirtyAsync adds to this counter, so the saved count covers this run only.
        lock (gate) lastRunConflicts = 0;
        try
        {
            SyncRecord existing = Load(account);
            SyncRecord record = existing != null && !existing.Paused
                ? existing
                : await FirstSyncAsync(account, run).ConfigureAwait(false);
            if (existing != null && !existing.Paused) await LoopAsync(account, record, run).ConfigureAwait(false);

            int conflicts;
            lock (gate) conflicts = lastRunConflicts;
            record.LastSyncedAt = session.Clock.GetUtcNow().ToUnixTimeMilliseconds();
            record.Conflicts = conflicts;
            SaveCurrent(record, account, run);
            lock (gate) { lastError = null; backoff = TimeSpan.Zero; }
            session.Log($"sync: done ({reason.ToString().ToLowerInvariant()}), {record.Items.Count} items known, {conflicts} conflicts, {record.Rejected.Count} refused ({session.Clock.GetElapsedTime(started).TotalMilliseconds:0} ms)");
            return "synced";
        }
        catch (Failure failure) { return Fail(failure, reason); }
        catch (OperationCanceledException) { session.Log("sync: stopped (" + reason.ToString().ToLowerInvariant() + "): paused or forgotten meanwhile, nothing saved"); return "cancelled"; }
        catch (Exception) { return Fail(new Failure(FailureKind.Unavailable, 0), reason); }
    }

    /// <summary>
    /// Maps a failure to lastError and a result. Offline, CursorExpired and Unavailable retry with
    /// doubling backoff: 0 becomes max(0, 5) = 5 seconds, then 10, 20, 40, 80, 160, and then the
    /// 300-second cap.
    /// </summary>
    private string Fail(Failure failure, Reason reason)
    {
        session.Log($"sync: failed ({reason.ToString().ToLowerInvariant()}): {failure.Kind}");
        switch (failure.Kind)
        {
            case FailureKind.AccountChanged:
                lock (gate) lastError = "signInRequired";
                // Lets the host react to a token that now belongs to another account.
                OnSessionProblem?.Invoke();
                return "signInRequired";
            case FailureKind.Offline:
            case FailureKind.CursorExpired:
            case FailureKind.Unavailable:
                TimeSpan wait;
                lock (gate)
                {
                    lastError = failure.Kind == FailureKind.Offline ? "offline" : "unavailable";
                    backoff = TimeSpan.FromSeconds(Math.Min(Math.Max(backoff.TotalSeconds * 2, 5), 300));
                    wait = backoff;
                }
                Schedule(wait, Reason.Retry);
                return failure.Kind == FailureKind.Offline ? "offline" : "unavailable";
            case FailureKind.RateLimited:
                lock (gate) lastError = "rateLimited";
                // The server's wait is clamped to between 1 and 3600 seconds. The backoff value is
                // left untouched.
                Schedule(TimeSpan.FromSeconds(Math.Max(1, Math.Min(failure.Wait, 3600))), Reason.Retry);
                return "rateLimited";
            case FailureKind.PlanRequired:
                // No retry is scheduled for a missing plan.
                lock (gate) lastError = "planRequired";
                return "planRequired";
            default:
                lock (gate) lastError = "signInRequired";
                OnSessionProblem?.Invoke();
                return "signInRequired";
        }
    }

    /// <summary>
    /// Pulls everything from cursor 0 and merges it into the local lists through FirstSyncPatch. It
    /// records bases for the pulled items, saves, then pushes what is only local.
    /// </summary>
    private async Task<SyncRecord> FirstSyncAsync(string account, long run)
    {
        (Dictionary<string, PulledItem> pulled, long cursor) = await PullAllAsync(account, 0).ConfigureAwait(false);
        List<PulledItem> list = pulled.Values.ToList();
        JsonObject adopted = SyncLists.FirstSyncPatch(Lists(), list);
        if (adopted != null) ApplyLocal(adopted, run);
        SyncRecord record = new() { Cursor = cursor };
        // Lists are read again after the patch, so the bases describe what was actually applied.
        SyncLists.Record(list, SyncLists.Items(Lists()), record.Items);
        SaveCurrent(record, account, run);
        session.Log($"sync: first sync of this account here, {list.Count} items pulled");
        await PushAndRepeatAsync(account, record, run).ConfigureAwait(false);
        return record;
    }

    /// <summary>
    /// Incremental pass from the saved cursor. A cursor-expired failure, whether from a pull or
    /// from a push, switches to a full resync.
    /// </summary>
    private async Task LoopAsync(string account, SyncRecord record, long run)
    {
        try
        {
            (Dictionary<string, PulledItem> pulled, long cursor) = await PullAllAsync(account, record.Cursor).ConfigureAwait(false);
            ApplyPulled(pulled.Values.ToList(), record, run);
            record.Cursor = cursor;
            SaveCurrent(record, account, run);
            await PushAndRepeatAsync(account, record, run).ConfigureAwait(false);
        }
        catch (Failure failure) when (failure.Kind == FailureKind.CursorExpired)
        {
            await ResyncAsync(account, record, run).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Repeats while PushDirtyAsync asks for another pull, for up to MaxRounds pushes. It stops
    /// early when nothing is dirty or the push needs no pull.
    /// </summary>
    private async Task PushAndRepeatAsync(string account, SyncRecord record, long run)
    {
        int round = 0;
        while (round < MaxRounds)
        {
            if (!await PushDirtyAsync(account, record, run).ConfigureAwait(false)) return;
            (Dictionary<string, PulledItem> pulled, long cursor) = await PullAllAsync(account, record.Cursor).ConfigureAwait(false);
            ApplyPulled(pulled.Values.ToList(), record, run);
            record.Cursor = cursor;
            SaveCurrent(record, account, run);
            round++;
        }
    }

    /// <summary>
    /// After a full pull, every recorded key missing from the server's answer is added as an item
    /// with no payload at its known version, or at 0 if none is known. This lets ApplyPulled act on
    /// items that vanished on the server. Keys that SyncLists.Split cannot parse are skipped.
    /// </summary>
    private async Task ResyncAsync(string account, SyncRecord record, long run)
    {
        session.Log("sync: the cursor expired; pulling everything again");
        (Dictionary<string, PulledItem> pulled, long cursor) = await PullAllAsync(account, 0).ConfigureAwait(false);
        List<PulledItem> list = pulled.Values.ToList();
        foreach ((string key, SyncBase @base) in record.Items)
        {
            if (pulled.ContainsKey(key)) continue;
            (SyncKind kind, string id)? split = SyncLists.Split(key);
            if (split != null) list.Add(new PulledItem(split.Value.kind, split.Value.id, @base.V ?? 0, null, true));
        }
        ApplyPulled(list, record, run);
        record.Cursor = cursor;
        SaveCurrent(record, account, run);
        await PushAndRepeatAsync(account, record, run).ConfigureAwait(false);
    }

    /// <summary>
    /// SyncLists.Applicable picks the pulled items that may overwrite local state given the current
    /// lists and bases. The rest stay local and are pushed later.
    /// </summary>
    private void ApplyPulled(List<PulledItem> pulled, SyncRecord record, long run)
    {
        if (pulled.Count == 0) return;
        SyncListsModel snapshot = Lists();
        Dictionary<string, SyncPayload> current = SyncLists.Items(snapshot);
        List<PulledItem> toApply = SyncLists.Applicable(pulled, current, record.Items);
        JsonObject patch = SyncLists.Patch(toApply, snapshot);
        if (patch != null) ApplyLocal(patch, run);
        SyncLists.Record(toApply, SyncLists.Items(Lists()), record.Items);
        // When an applied item carries no payload, the refused list is cleared so those keys are
        // considered for pushing again.
        if (toApply.Any((p) => p.Payload == null)) record.Rejected.Clear();
        session.Log($"sync: {pulled.Count} items pulled, {toApply.Count} applied, {pulled.Count - toApply.Count} kept for the push");
    }

    /// <summary>
    /// The generation is checked inside the callback, right before the patch is written, so a Pause
    /// or Forget before that point prevents the write.
    /// </summary>
    private void ApplyLocal(JsonObject patch, long run)
    {
        applying = true;
        try
        {
            callbacks.Invoke(() => { EnsureCurrent(run); applyPatch(patch); return true; });
        }
        finally { applying = false; }
    }

    /// <summary>
    /// Returns true when a further pull is needed, either because the server said so or because
    /// alias conflicts were merged locally.
    /// </summary>
    private async Task<bool> PushDirtyAsync(string account, SyncRecord record, long run)
    {
        Dictionary<string, SyncPayload> current = SyncLists.Items(Lists());
        if (!MayPush(account, run)) return false;
        // Keys the server refused earlier are left out of the dirty set.
        List<PushItem> dirty = SyncLists.Dirty(current, record.Items, new HashSet<string>(record.Rejected, StringComparer.Ordinal));
        if (dirty.Count == 0) return false;
        if (dirty.Any((d) => d.Payload == null)) record.Rejected.Clear();

        bool pullNeeded = false;
        // Alias conflicts keyed by alias id, each holding the pushed word and its merged forms,
        // applied locally after all batches.
        Dictionary<string, (string word, List<string> forms)> unions = new(StringComparer.Ordinal);
        int refused = 0;
        // Sends at most SyncLists.MaxPushItems items per request. For example, 1,234 dirty items go
        // out as 500, 500 and 234.
        for (int start = 0; start < dirty.Count; start += SyncLists.MaxPushItems)
        {
            // Sends at most SyncLists.MaxPushItems items per request. For example, 1,234 dirty
            // items go out as 500, 500 and 234.
            List<PushItem> batch = dirty.Skip(start).Take(SyncLists.MaxPushItems).ToList();
            JsonObject body = new()
            {
                ["action"] = "push",
                ["since"] = record.Cursor,
                ["items"] = new JsonArray(batch.Select((b) => b.Json()).ToArray()),
            };
            // Checked before each batch, so a pause mid-push stops further requests.
            if (!MayPush(account, run)) throw new OperationCanceledException("sync: paused or forgotten meanwhile");
            JsonObject reply = await CallAsync(account, body).ConfigureAwait(false);
            Dictionary<string, PushItem> sent = new(StringComparer.Ordinal);
            // With duplicate keys, the first item in the batch wins.
            foreach (PushItem item in batch) sent.TryAdd(item.Key, item);

            foreach (JsonObject applied in Objects(reply["applied"]))
            {
                SyncKind? kind = SyncKinds.Parse(CloudJson.String(applied, "kind"));
                if (kind == null) continue;
                string id = CloudJson.String(applied, "id");
                if (id == null) continue;
                long? version = CloudJson.Int64(applied["version"]);
                if (version == null) continue;
                // Only keys sent in this batch get a new base: the server's version plus the
                // fingerprint of the pushed payload, which is null when no payload was sent.
                if (sent.TryGetValue(SyncLists.Key(kind.Value, id), out PushItem item))
                    record.Items[item.Key] = new SyncBase(version.Value, item.Payload?.Fingerprint);
            }
            foreach (JsonObject conflict in Objects(reply["conflicts"]))
            {
                // Every conflict is counted, but only alias conflicts are merged.
                lock (gate) lastRunConflicts += 1;
                if (CloudJson.String(conflict, "kind") != "alias") continue;
                string word = CloudJson.String(conflict, "id");
                if (word == null) continue;
                if (conflict["overwritten"] is not JsonObject theirs) continue;
                // The overwritten server payload's forms are united with the pushed forms, stored
                // under the pushed word.
                if (SyncPayload.Parse(SyncKind.Alias, theirs["payload"]) is not AliasPayload mine) continue;
                if (!sent.TryGetValue(SyncLists.Key(SyncKind.Alias, word), out PushItem item)) continue;
                if (item.Payload is not AliasPayload yours) continue;
                unions[word] = (yours.Word, SyncLists.UniteForms(yours.Forms, mine.Forms));
            }
            foreach (JsonObject rejected in Objects(reply["rejected"]))
            {
                SyncKind? kind = SyncKinds.Parse(CloudJson.String(rejected, "kind"));
                if (kind == null) continue;
                string id = CloudJson.String(rejected, "id");
                if (id == null) continue;
                string itemKey = SyncLists.Key(kind.Value, id);
                // Each refused key is stored once, but every entry in the reply adds to the logged
                // count.
                if (!record.Rejected.Contains(itemKey)) record.Rejected.Add(itemKey);
                refused++;
            }
            // When a pull is needed the cursor is not advanced, so the following pull starts from
            // the old cursor and sees the other writes.
            if (CloudJson.Bool(reply, "pullNeeded") == true) pullNeeded = true;
            else
            {
                long? cursor = CloudJson.Int64(reply["cursor"]);
                if (cursor != null) record.Cursor = cursor.Value;
            }
            // Saved after every batch, so bases accepted by earlier batches survive a failure in a
            // later one.
            SaveCurrent(record, account, run);
        }

        if (unions.Count > 0)
        {
            Dictionary<string, List<string>> aliases = Lists().Aliases;
            foreach ((string word, (string yourWord, List<string> forms) union) in unions)
            {
                // Removes every alias whose key matches the pushed word under SyncLists.Lower,
                // then stores the merged forms under the pushed word.
                foreach (string key in aliases.Keys.Where((k) => SyncLists.Lower(k) == SyncLists.Lower(union.yourWord)).ToList()) aliases.Remove(key);
                aliases[union.yourWord] = union.forms;
            }
            ApplyLocal(new JsonObject { ["aliases"] = SyncListsModel.AliasesJson(aliases) }, run);
        }
        session.Log($"sync: {dirty.Count} items pushed, {refused} refused for a limit, pull needed {(pullNeeded ? "true" : "false")}");
        return pullNeeded || unions.Count > 0;
    }

    /// <summary>
    /// False after Pause or Forget, or when the stored record is paused. A missing record still
    /// allows pushing.
    /// </summary>
    private bool MayPush(string account, long run)
    {
        lock (gate)
        {
            if (generation != run) return false;
            SyncRecord current = Load(account);
            return current == null || !current.Paused;
        }
    }

    /// <summary>
    /// A missing or non-array node yields nothing, and non-object elements are skipped.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode node)
    {
        return node is JsonArray array ? array.OfType<JsonObject>() : Array.Empty<JsonObject>();
    }

    /// <summary>
    /// Follows pages until the reply's "more" is not true, or MaxPages is reached. A key seen on
    /// several pages keeps its last entry. If a reply has no cursor, the previous cursor is kept.
    /// </summary>
    private async Task<(Dictionary<string, PulledItem> items, long cursor)> PullAllAsync(string account, long since)
    {
        long cursor = since;
        Dictionary<string, PulledItem> output = new(StringComparer.Ordinal);
        int page = 0;
        while (page < MaxPages)
        {
            JsonObject body = new() { ["action"] = "pull", ["since"] = cursor, ["limit"] = PullLimit };
            JsonObject reply = await CallAsync(account, body).ConfigureAwait(false);
            foreach (JsonObject item in Objects(reply["items"]))
            {
                SyncKind? kindValue = SyncKinds.Parse(CloudJson.String(item, "kind"));
                if (kindValue == null) continue;
                SyncKind kind = kindValue.Value;
                string id = CloudJson.String(item, "id");
                if (id == null) continue;
                long? version = CloudJson.Int64(item["version"]);
                // Entries without a known kind, an id or a version are dropped.
                if (version == null) continue;
                SyncPayload payload = null;
                JsonNode payloadNode = item["payload"];
                if (payloadNode != null)
                {
                    SyncPayload parsed = SyncPayload.Parse(kind, payloadNode);
                    // A payload that fails to parse, or whose id differs from the entry's id,
                    // drops the entry.
                    if (parsed == null || parsed.Id != id) continue;
                    payload = parsed;
                }
                output[SyncLists.Key(kind, id)] = new PulledItem(kind, id, version.Value, payload, false);
            }
            long? next = CloudJson.Int64(reply["cursor"]);
            if (next != null) cursor = next.Value;
            if (CloudJson.Bool(reply, "more") != true) break;
            page++;
        }
        return (output, cursor);
    }

    /// <summary>
    /// Up to three attempts. A first 401 retries with the rejected token passed as stale, a first
    /// 403 retries with a forced renewal, and a repeat of either means sign-in is required. For
    /// example, a 401 then a 403 then a 401 fails as SignInRequired on the third attempt.
    /// </summary>
    private async Task<JsonObject> CallAsync(string account, JsonObject body)
    {
        string stale = null;
        bool renewed = false;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            string token;
            try { token = renewed ? await session.RenewNowAsync(CancellationToken.None).ConfigureAwait(false) : await session.TokenAsync(stale, CancellationToken.None).ConfigureAwait(false); }
            catch (BackendException e) { throw Transport(e); }
            // A token for another account aborts the run, and Fail then raises OnSessionProblem.
            if (CloudSession.AccountId(token) != account) throw new Failure(FailureKind.AccountChanged, 0);
            Reply reply;
            // Each call has a 30-second timeout and an 8 MiB reply limit.
            try { reply = await session.FunctionAsync("sync", token, CloudJson.Content(body), TimeSpan.FromSeconds(30), 8 * 1024 * 1024, CancellationToken.None).ConfigureAwait(false); }
            catch (BackendException e) { throw Transport(e); }
            JsonObject json = reply.Json();
            switch (reply.Status)
            {
                case 200: return json;
                case 401:
                    if (stale == null) { stale = token; continue; }
                    throw new Failure(FailureKind.SignInRequired, 0);
                case 402: throw new Failure(FailureKind.PlanRequired, 0);
                case 403:
                    if (!renewed) { renewed = true; continue; }
                    throw new Failure(FailureKind.SignInRequired, 0);
                case 409:
                    // Only a 409 with code "cursor-expired" is a cursor failure. Any other 409 is
                    // treated as unavailable.
                    if (CloudJson.String(json, "code") == "cursor-expired") throw new Failure(FailureKind.CursorExpired, 0);
                    throw new Failure(FailureKind.Unavailable, 0);
                case 429:
                    // The wait comes from the body's retryAfter, then from the reply's RetryAfter,
                    // and otherwise defaults to 60 seconds.
                    throw new Failure(FailureKind.RateLimited, CloudJson.Double(json["retryAfter"]) ?? reply.RetryAfter ?? 60);
                default:
                    throw new Failure(FailureKind.Unavailable, 0);
            }
        }
        // Reached only when every attempt ended in a retry.
        throw new Failure(FailureKind.Unavailable, 0);
    }

    /// <summary>
    /// Timeouts count as offline, and a busy backend is retried as a 60-second rate limit.
    /// </summary>
    private static Failure Transport(BackendException e)
    {
        switch (e.Kind)
        {
            case BackendFailure.Timeout:
            case BackendFailure.Offline:
                return new Failure(FailureKind.Offline, 0);
            case BackendFailure.Busy:
                return new Failure(FailureKind.RateLimited, 60);
            default:
                return new Failure(FailureKind.Unavailable, 0);
        }
    }

    internal sealed partial class Failure : Exception
    {
        /// <summary>
        /// Wait is the delay in seconds. Only Fail's RateLimited case reads it.
        /// </summary>
        internal Failure(FailureKind kind, double wait) : base("sync: " + kind) { Kind = kind; Wait = wait; }

        internal FailureKind Kind { get; }
        internal double Wait { get; }
    }

    internal enum FailureKind { Offline, PlanRequired, SignInRequired, RateLimited, CursorExpired, Unavailable, AccountChanged }
    /// <summary>
    /// Reasons appear in logs. Only Manual behaves differently here, by resuming a paused account.
    /// </summary>
    internal enum Reason { Launch, Wake, Edit, Timer, Manual, SignIn, Retry }
}
