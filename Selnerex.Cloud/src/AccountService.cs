using System.Net.Http;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>
/// Every action the account dialog does: signing in, merging on
/// first sign-in, name and language on the account, exporting and
/// deleting the data, and signing out.
/// </summary>
public sealed class AccountService
{
    public const string Redirect = "selnerex://auth";
    // The redirect, escaped for the query string.
    internal const string RedirectQuery = "selnerex%3A%2F%2Fauth";

    private const string ViewSecret = "accountView";
    private const string PendingSecret = "pendingSignIn";
    private const string MergeSecret = "pendingMerge";

    private readonly CloudSession session;
    private readonly ISecretStore secrets;
    private readonly JsonState state;
    private readonly Func<string> lang;
    private readonly CallbackContext callbacks;
    private readonly object gate = new();

    private AccountView? view;
    private PendingSignIn? pending;
    private string? notice;
    private DateTimeOffset? lastLinkCheck;
    private bool busy;

    public event Action<JsonObject>? Changed;
    /// <summary>Raised after a sign-in has finished.</summary>
    public event Action? SignedIn;

    public SyncEngine Sync { get; }

    /// <summary>Runs before each change is reported.</summary>
    internal Action? BeforeChanged;

    internal AccountService(
        CloudSession session,
        ISecretStore secrets,
        JsonState state,
        Func<string> lang,
        Func<JsonObject> readLists,
        Action<JsonObject> applyPatch,
        CallbackContext callbacks)
    {
        this.session = session;
        this.secrets = secrets;
        this.state = state;
        this.lang = lang;
        this.callbacks = callbacks;
        Sync = new SyncEngine(session, state, readLists, applyPatch, callbacks);
        // What was shown last time (its mail address); the network confirms it.
        view = AccountView.Read(secrets.Get(ViewSecret));
        // SentAt and Now() are both in seconds, so 900 is 15 minutes; an older pending sign-in is
        // dropped when the service is made.
        pending = PendingSignIn.Read(secrets.Get(PendingSecret));
        // A sign-in that has not been finished is only valid briefly.
        if (pending is { } old && Now() - old.SentAt > 900)
            SetPending(null);

        // These are set after view and pending are read, so the engine sees the stored account
        // from its first call.
        Sync.Account = () => SignedInAccount;
        // Syncing needs both a signed-in account and a plan that allows it.
        Sync.CanSync = () => { lock (gate) return view?.CanSync == true && SignedInAccountLocked != null; };
        Sync.OnChange = RaiseChanged;
        // The task is discarded, and RefreshStatusAsync catches every exception itself.
        Sync.OnSessionProblem = () => _ = RefreshStatusAsync();
    }

    /// <summary>
    /// Seconds with a fraction: 1,700,000,000,500 ms gives 1,700,000,000.5.
    /// </summary>
    private double Now() => session.Clock.GetUtcNow().ToUnixTimeMilliseconds() / 1000.0;

    internal string? SignedInAccount { get { lock (gate) return SignedInAccountLocked; } }

    private string? SignedInAccountLocked =>
        view is { Anonymous: false, Email: not null } v ? v.AccountId : null;

    /// <summary>True when the backend is configured and nobody is signed in.</summary>
    public bool NeedsSignIn => session.IsConfigured && SignedInAccount == null;

    /// <summary>What the sync dialog and the account button show.</summary>
    public JsonObject State()
    {
        // The sync state is read before taking the gate, so the gate is not held while calling
        // into the engine, whose Account and CanSync callbacks take the gate.
        var sync = Sync.State();
        lock (gate)
        {
            var signedIn = SignedInAccountLocked != null;
            return WireJson.AccountState(
                !signedIn,
                signedIn ? view?.Email : null,
                pending?.Email,
                signedIn ? view?.FirstName : null,
                signedIn ? view?.LastName : null,
                view?.Plan,
                signedIn && view?.CanSync == true,
                sync,
                notice);
        }
    }

    private void RaiseChanged()
    {
        // BeforeChanged runs on the raising thread; the handler gets a snapshot taken now, posted
        // to the callback context.
        BeforeChanged?.Invoke();
        if (Changed is not { } handler) return;
        var account = State();
        callbacks.Post(() => handler(account));
    }

    // ---------------- startup ----------------

    private string? MergeRefresh => secrets.Get(MergeSecret);

    private void SetMerge(string? refresh)
    {
        try
        {
            if (refresh != null) secrets.Set(MergeSecret, refresh);
            else secrets.Remove(MergeSecret);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { session.Log("account: the pending merge could not be kept"); }
    }

    private void SetView(AccountView? next)
    {
        lock (gate) view = next;
        Keep(ViewSecret, next?.Json().ToJsonString());
    }

    private void SetPending(PendingSignIn? next)
    {
        lock (gate) pending = next;
        Keep(PendingSecret, next?.Json().ToJsonString());
    }

    /// <summary>Kept under the names the constructor reads back; a store that fails is logged.</summary>
    private void Keep(string name, string? value)
    {
        try
        {
            if (value != null) secrets.Set(name, value);
            else secrets.Remove(name);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { session.Log("account: " + name + " could not be kept"); }
    }

    /// <summary>
    /// Called once at launch. Reads the account status (and merges
    /// this PC's data into a just-signed-in account the sync might
    /// otherwise miss), then starts syncing when signed in.
    /// </summary>
    public void Launch()
    {
        bool signedIn, pendingSign;
        lock (gate) { signedIn = SignedInAccountLocked != null; pendingSign = pending != null; }
        // Without a signed-in account, a pending sign-in or a pending merge, there is nothing to
        // ask the backend at launch.
        if (!session.IsConfigured || (!signedIn && !pendingSign && MergeRefresh == null)) return;

        _ = Task.Run(async () =>
        {
            // The merge runs first so the status read next already shows the merged account.
            // Syncing starts only if the status confirms a signed-in account.
            await FinishMergeAsync().ConfigureAwait(false);
            await RefreshStatusAsync().ConfigureAwait(false);
            await SetLocaleIfNeededAsync().ConfigureAwait(false);
            if (SignedInAccount != null)
            {
                Sync.StartPeriodic();
                await Sync.RunAsync(SyncEngine.Reason.Launch).ConfigureAwait(false);
            }
        });
    }

    /// <summary>Refreshes the account status and syncs, when signed in.</summary>
    public void Wake()
    {
        if (SignedInAccount == null) return;
        _ = Task.Run(async () =>
        {
            await RefreshStatusAsync().ConfigureAwait(false);
            await Sync.RunAsync(SyncEngine.Reason.Wake).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// The window came back to the front: if a sign-in by link is
    /// waiting for the click in the mail, the link is checked again,
    /// at most every 30 seconds.
    /// </summary>
    public void BecameActive()
    {
        lock (gate)
        {
            // Returns when nothing is pending, when the flow is SignIn (renewing cannot finish
            // it), or while an action runs.
            if (pending is not { Flow: not PendingSignIn.FlowKind.SignIn } || busy) return;
            if (lastLinkCheck is { } last && session.Clock.GetUtcNow() - last < TimeSpan.FromSeconds(30)) return;
        }
        _ = Task.Run(() => CheckLinkAsync(quiet: true));
    }

    /// <summary>A list changed locally.</summary>
    public void ListsChanged() => Sync.ListsChanged();

    public void Stop() => Sync.Stop();

    /// <summary>The app data were deleted outside: the sign-in goes with them.</summary>
    public void DataDeletedOnThisPC()
    {
        Sync.Pause();
        bool had;
        // There is something to sign out when a non-anonymous view or a pending sign-in exists.
        lock (gate) had = view is { Anonymous: false } || pending != null;
        if (had) _ = Task.Run(SignOutAsync);
    }

    internal async Task<string> RefreshStatusAsync()
    {
        try
        {
            var (json, account, _) = await AccountCallAsync(
                new JsonObject { ["action"] = "status" }).ConfigureAwait(false);
            var next = AccountView.From(account, json);
            Take(next);
            return "saved";
        }
        catch (Exception error) { return Result(error); }
    }

    private void Take(AccountView next)
    {
        AccountView? previous;
        lock (gate) previous = view;
        // Only a change away from a non-anonymous account drops its sync data. The "signedOut"
        // notice is shown only when the new view is anonymous.
        if (previous != null && !previous.Anonymous && previous.AccountId != next.AccountId)
        {
            // Signed in somewhere else: this PC does not keep the
            // old device's session.
            session.Log("account: the signed-in session ended elsewhere; this PC starts over without an account");
            Sync.Forget(previous.AccountId);
            if (next.Anonymous) lock (gate) notice = "signedOut";
        }
        SetView(next);
        // Periodic syncing runs only while signed in and allowed by the plan, and is stopped
        // otherwise.
        if (SignedInAccount != null && next.CanSync) Sync.StartPeriodic();
        else Sync.StopPeriodic();
        RaiseChanged();
    }

    // ---------------- sign in ----------------

    /// <summary>
    /// Sends the link for <paramref name="email"/>. An anonymous
    /// account links the mail address to itself; when the address
    /// already has an account, a plain sign-in link is sent instead.
    /// </summary>
    public Task<string> SignIn(string email)
    {
        var address = email.Trim();
        if (!Referrals.IsEmailAddress(address)) return Task.FromResult("invalidEmail");
        return Guarded(() => SendAsync(address));
    }

    /// <summary>Sends the link again for the address on file.</summary>
    public Task<string> Resend()
    {
        PendingSignIn? p;
        lock (gate) p = pending;
        return p != null ? Guarded(() => SendAsync(p.Email))
            : Task.FromResult("nothingPending");
    }

    /// <summary>Stops waiting for the link. The link itself is worthless after this.</summary>
    public Task<string> Cancel()
    {
        lock (gate)
        {
            if (pending == null) return Task.FromResult("nothingPending");
            notice = null;
        }
        SetPending(null);
        session.Log("account: the sign-in was cancelled");
        RaiseChanged();
        return Task.FromResult("cancelled");
    }

    /// <summary>
    /// Only one guarded action runs at a time. A second caller gets "busy" at once and is not
    /// queued. The flag is cleared even when the body throws.
    /// </summary>
    private async Task<string> Guarded(Func<Task<string>> body)
    {
        // Checked before taking busy, so an unconfigured backend never marks an action as running.
        if (!session.IsConfigured) return "notConfigured";
        lock (gate)
        {
            if (busy) return "busy";
            busy = true;
            notice = null;
        }
        try { return await body().ConfigureAwait(false); }
        finally { lock (gate) busy = false; }
    }

    private async Task<string> SendAsync(string email)
    {
        try
        {
            var token = await session.TokenAsync(null, CancellationToken.None).ConfigureAwait(false);
            var claims = CloudSession.Claims(token);
            if (claims == null) return "unavailable";
            // Language before the account is used: the new account row
            // is then made in the right language from the first time.
            if (claims.Anonymous) await SetLocaleIfNeededAsync(token, claims.Sub).ConfigureAwait(false);
            var pkce = Pkce.Create();
            var flow = claims.Anonymous ? PendingSignIn.FlowKind.Link : PendingSignIn.FlowKind.Change;
            var (status, body) = await session.AuthCallAsync(
                HttpMethod.Put, $"/auth/v1/user?redirect_to={RedirectQuery}",
                new JsonObject { ["email"] = email, ["code_challenge"] = pkce.Challenge, ["code_challenge_method"] = "s256" },
                token, CancellationToken.None).ConfigureAwait(false);
            // The retry keeps the same PKCE pair, so the verifier saved on success still matches
            // the challenge that was sent.
            if (status == 401)
            {
                // The token was refused: renewed once and asked again.
                token = await session.TokenAsync(token, CancellationToken.None).ConfigureAwait(false);
                (status, body) = await session.AuthCallAsync(
                    HttpMethod.Put, $"/auth/v1/user?redirect_to={RedirectQuery}",
                    new JsonObject { ["email"] = email, ["code_challenge"] = pkce.Challenge, ["code_challenge_method"] = "s256" },
                    token, CancellationToken.None).ConfigureAwait(false);
            }
            var code = ErrorCode(body);
            switch (status)
            {
                case 200:
                    // Pending is saved only once the mail was accepted; the verifier is needed
                    // later by HandleCallback.
                    SetPending(new PendingSignIn(email, flow, pkce.Verifier, Now()));
                    session.Log("account: a sign-in email was sent (" + PendingSignIn.Raw(flow) + ")");
                    RaiseChanged();
                    return "sent";
                // This guarded case must come before the plain 422. It only applies to linking an
                // anonymous account; for the other flows a 422 counts as a refused address.
                case 422 when code == "email_exists" && flow == PendingSignIn.FlowKind.Link:
                    // The address already has an account: ask again as
                    // a sign-in, and this PC's data are merged once its
                    // link is used.
                    return await SendSignInAsync(email).ConfigureAwait(false);
                case 429: return "rateLimited";
                case 422:
                case 400:
                    session.Log($"account: the address was refused ({status} {Safe(code)})");
                    return "invalidEmail";
                default:
                    session.Log($"account: the sign-in email failed ({status} {Safe(code)})");
                    return "unavailable";
            }
        }
        catch (Exception error) { return Result(error); }
    }

    /// <summary>
    /// Sends a sign-in link for an existing account only; no new
    /// account is made.
    /// </summary>
    private async Task<string> SendSignInAsync(string email)
    {
        var pkce = Pkce.Create();
        var (status, body) = await session.AuthCallAsync(HttpMethod.Post,
            $"/auth/v1/otp?redirect_to={RedirectQuery}",
            new JsonObject { ["email"] = email, ["create_user"] = false,
                ["code_challenge"] = pkce.Challenge, ["code_challenge_method"] = "s256" }, null, CancellationToken.None)
            .ConfigureAwait(false);
        switch (status)
        {
            case 200:
                SetPending(new PendingSignIn(email, PendingSignIn.FlowKind.SignIn, pkce.Verifier, Now()));
                session.Log("account: a sign-in email was sent (signIn)");
                RaiseChanged();
                return "sent";
            case 429: return "rateLimited";
            case 400: return "invalidEmail";
            default:
                session.Log($"account: the sign-in email failed ({status} {Safe(ErrorCode(body))})");
                return "unavailable";
        }
    }

    /// <summary>Finishes the sign-in from the code in the mail; the link is the other way.</summary>
    public Task<string> Verify(string code)
    {
        PendingSignIn? p;
        lock (gate) p = pending;
        if (p == null) return Task.FromResult("nothingPending");
        if (AccountArgs.SignInCode(code) is not { } value) return Task.FromResult("invalidCode");
        code = value;
        return Guarded(async () =>
        {
            try
            {
                var body = new JsonObject { ["type"] = p.CodeType, ["email"] = p.Email, ["token"] = code };
                var (status, json) = await session.AuthCallAsync(HttpMethod.Post, "/auth/v1/verify", body, null, CancellationToken.None)
                    .ConfigureAwait(false);
                switch (status)
                {
                    case 200: return await CompleteAsync(json, p).ConfigureAwait(false);
                    case 429: return "rateLimited";
                    case 400:
                    case 401:
                    case 403:
                    case 404:
                    case 422:
                        session.Log($"account: the code was refused ({status} {Safe(ErrorCode(json))})");
                        return "invalidCode";
                    default: return "unavailable";
                }
            }
            catch (Exception error) { return Result(error); }
        });
    }

    /// <summary>
    /// The selnerex://auth link. The code is single-use, and the first
    /// request is the one that spends it; the caller must not open the
    /// link in a browser itself.
    /// </summary>
    public async Task<string?> HandleCallback(Uri url)
    {
        if (!url.IsAbsoluteUri || !string.Equals(url.Scheme, "selnerex", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(url.Host, "auth", StringComparison.OrdinalIgnoreCase))
            return null;
        PendingSignIn? p;
        lock (gate) p = pending;
        if (p == null) { session.Log("account: a sign-in link came while none waits (ignored)"); return null; }
        var items = new Dictionary<string, string>(StringComparer.Ordinal);
        // Query values win over fragment values with the same key. Within the query, a repeated
        // key keeps its last value; within the fragment, the first.
        foreach (var (key, value) in QueryItems(url.Query)) items[key] = value;
        foreach (var (key, value) in QueryItems(url.Fragment)) items.TryAdd(key, value);
        // Error links are handled outside Guarded, so the notice is shown even while another
        // action is busy.
        if (items.ContainsKey("error") || items.ContainsKey("error_code"))
        {
            items.TryGetValue("error_code", out var reason);
            session.Log("account: the sign-in link failed (" + Safe(reason ?? "error") + ")");
            lock (gate) notice = reason == "otp_expired" ? "linkExpired" : "linkFailed";
            RaiseChanged();
            return "invalidCode";
        }
        // A link without a code gets the same null as a link that is not for this app.
        if (!items.TryGetValue("code", out var code) || code.Length == 0) return null;
        return await Guarded(async () =>
        {
            try
            {
                var body = new JsonObject { ["auth_code"] = code, ["code_verifier"] = p.Verifier };
                var (status, json) = await session.AuthCallAsync(
                    HttpMethod.Post, "/auth/v1/token?grant_type=pkce", body, null, CancellationToken.None).ConfigureAwait(false);
                if (status != 200)
                {
                    session.Log($"account: the sign-in link was refused ({status} {Safe(ErrorCode(json))})");
                    lock (gate) notice = "linkFailed";
                    RaiseChanged();
                    return status == 429 ? "rateLimited" : "invalidCode";
                }
                return await CompleteAsync(json, p).ConfigureAwait(false);
            }
            catch (Exception error) { return Result(error); }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The key-value pairs of a query or fragment, in order, with
    /// keys and values unescaped.
    /// </summary>
    internal static IEnumerable<(string, string)> QueryItems(string raw)
    {
        // Both '?' and '#' prefixes are stripped, so the Query and Fragment strings of a Uri can
        // be passed as they are.
        var text = raw.TrimStart('?', '#');
        if (text.Length == 0) yield break;
        foreach (var chunk in text.Split('&'))
        {
            if (chunk.Length == 0) continue;
            var cut = chunk.IndexOf('=');
            var key = cut < 0 ? chunk : chunk[..cut];
            // A chunk without '=' gives an empty value. Example: "a&b=1" yields (a, "") and (b,
            // "1").
            var value = cut < 0 ? "" : chunk[(cut + 1)..];
            yield return (Unescape(key), Unescape(value));
        }
    }

    internal static string Unescape(string x)
    {
        // '+' becomes a space before unescaping, so an escaped "%2B" still comes out as '+'. Text
        // that cannot be unescaped is returned as it came.
        try { return Uri.UnescapeDataString(x.Replace('+', ' ')); }
        catch (UriFormatException) { return x; }
    }

    /// <summary>
    /// Checks whether the address was confirmed from the link: the
    /// session is renewed once and its address compared.
    /// </summary>
    public Task<string> CheckLink() => CheckLinkAsync(false);

    private Task<string> CheckLinkAsync(bool quiet)
    {
        PendingSignIn? p;
        lock (gate)
        {
            p = pending;
            if (p == null) return Task.FromResult("nothingPending");
            // A SignIn flow is finished only by the code or the callback, never by renewing here,
            // so it always answers "pending".
            if (p.Flow == PendingSignIn.FlowKind.SignIn) return Task.FromResult("pending");
            // The time is set before the busy check in Guarded, so the 30-second limit in
            // BecameActive counts from every attempt, even one that was refused as busy.
            lastLinkCheck = session.Clock.GetUtcNow();
        }
        return Guarded(async () =>
        {
            try
            {
                var claims = CloudSession.Claims(
                    await session.RenewNowAsync(CancellationToken.None).ConfigureAwait(false));
                // For Link any confirmed address counts. For Change it must equal
                // the pending address, ignoring case.
                if (claims is not { Anonymous: false } || claims.Email == null
                    || (p.Flow != PendingSignIn.FlowKind.Link && !claims.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!quiet) session.Log("account: the address is not confirmed yet");
                    return "pending";
                }
                return await FinishAsync(p).ConfigureAwait(false);
            }
            catch (Exception error) { return Result(error); }
        });
    }

    private async Task<string> CompleteAsync(JsonObject json, PendingSignIn p)
    {
        var fresh = CloudSession.SessionFrom(json);
        if (fresh == null) return "unavailable";
        // A plain sign-in keeps the refresh token of this PC's
        // anonymous account, so its data can be merged afterwards.
        Action<string>? keep = p.Flow == PendingSignIn.FlowKind.SignIn ? SetMerge : null;
        await session.KeepAsync(fresh, keep, CancellationToken.None).ConfigureAwait(false);
        return await FinishAsync(p).ConfigureAwait(false);
    }

    private async Task<string> FinishAsync(PendingSignIn p)
    {
        // Pending is cleared first, so a second callback or code for the same sign-in finds
        // nothing pending and stops there.
        SetPending(null);
        session.Log("account: signed in (" + PendingSignIn.Raw(p.Flow) + ")");
        // The merge runs before the status refresh, so the view taken below is read after this
        // PC's data have moved.
        if (p.Flow == PendingSignIn.FlowKind.SignIn) await FinishMergeAsync().ConfigureAwait(false);
        await SetLocaleIfNeededAsync().ConfigureAwait(false);
        await RefreshStatusAsync().ConfigureAwait(false);
        // SignedIn is raised on the calling thread, unlike Changed, which is posted.
        SignedIn?.Invoke();
        if (SignedInAccount != null)
        {
            Sync.StartPeriodic();
            // The first sync is not awaited; "signedIn" returns without waiting for it.
            _ = Task.Run(() => Sync.RunAsync(SyncEngine.Reason.SignIn));
        }
        RaiseChanged();
        return "signedIn";
    }

    /// <summary>
    /// The account merge, allowed once after signing in from an
    /// anonymous account. A failure waits for the next launch.
    /// </summary>
    private async Task FinishMergeAsync()
    {
        var refresh = MergeRefresh;
        if (refresh == null) return;
        try
        {
            var token = await session.TokenAsync(null, CancellationToken.None).ConfigureAwait(false);
            var claims = CloudSession.Claims(token);
            // A merge is only made into an account that is not anonymous; returning here leaves
            // the saved token for a later try.
            if (claims is not { Anonymous: false }) return;   // signed out first
            var from = await session.RefreshDetachedAsync(refresh, CancellationToken.None).ConfigureAwait(false);
            // Null means the saved refresh token no longer renews, so there is nothing left to
            // merge with.
            if (from == null)
            {
                // Already renewed elsewhere.
                session.Log("account: the merged account can no longer be renewed (merged before)");
                SetMerge(null);
                return;
            }
            // Kept before the merge, so a failure below is retried.
            SetMerge(from.Refresh);
            var (json, _, _) = await AccountCallAsync(
                new JsonObject { ["action"] = "merge", ["anonymousToken"] = from.Access }).ConfigureAwait(false);
            var moved = json["moved"] as JsonObject;
            var detail = string.Join(", ", new[] { "payments", "receipts", "grants", "referrals" }
                .Select(k => $"{k} {CloudJson.Int64(moved?[k]) ?? 0}"));
            session.Log("account: merged this PC's account (" + detail + ")");
            SetMerge(null);
        }
        catch (AccountCallException error) when (error.Status == 409)
        {
            // Nothing left to move.
            session.Log("account: nothing to merge (409)");
            SetMerge(null);
        }
        catch (Exception error)
        { session.Log("account: the merge waits for the next launch (" + Result(error) + ")"); }
    }

    /// <summary>
    /// Saves the interface language (ru or en) on the account; skipped
    /// when it was already saved for this account.
    /// </summary>
    private async Task SetLocaleIfNeededAsync(string? givenToken = null, string? givenAccount = null)
    {
        try
        {
            var token = givenToken ?? await session.TokenAsync(null, CancellationToken.None).ConfigureAwait(false);
            var account = givenAccount ?? CloudSession.AccountId(token);
            if (account == null) return;
            // Any interface language other than "ru" is saved as "en".
            var locale = callbacks.Invoke(lang) == "ru" ? "ru" : "en";
            var key = "accounts.locale." + account;
            // Keyed per account id. The key is written only after a 200, so a failed save is tried
            // again next time.
            if (state.Get(key) is JsonValue json && json.TryGetValue<string>(out var saved) && saved == locale)
                return;
            var (status, _) = await session.AuthCallAsync(HttpMethod.Put, "/auth/v1/user",
                new JsonObject { ["data"] = new JsonObject { ["locale"] = locale } }, token, CancellationToken.None).ConfigureAwait(false);
            if (status == 200) state.Set(key, locale);
        }
        catch (Exception error) when (error is BackendException or OperationCanceledException) { }
    }

    // ---------------- profile, export, delete ----------------

    public Task<string> SetProfile(string firstName, string lastName)
    {
        var (first, goodFirst) = AccountArgs.CleanName(firstName);
        var (last, goodLast) = AccountArgs.CleanName(lastName);
        // Both names must pass; one bad name saves neither.
        if (!goodFirst || !goodLast) return Task.FromResult("invalid");
        return SaveProfile(first, last);
    }

    private Task<string> SaveProfile(string firstName, string lastName)
    {
        return Guarded(async () =>
        {
            try
            {
                var body = new JsonObject
                {
                    ["action"] = "profile",
                    ["firstName"] = firstName,
                    ["lastName"] = lastName,
                };
                var (json, account, _) = await AccountCallAsync(body).ConfigureAwait(false);
                Take(AccountView.From(account, json));
                session.Log("account: the profile was saved");
                return "saved";
            }
            catch (AccountCallException error) when (error.Status is 400 or 413) { return "invalid"; }
            catch (Exception error) { return Result(error); }
        });
    }

    public async Task<string> SyncNow()
    {
        if (!session.IsConfigured) return "notConfigured";
        await RefreshStatusAsync().ConfigureAwait(false);
        if (SignedInAccount == null) return "signInRequired";
        return await Sync.RunAsync(SyncEngine.Reason.Manual).ConfigureAwait(false);
    }

    /// <summary>Copies the data to a file; the caller asks where to save it.</summary>
    public async Task<(byte[]? Bytes, string Notice)> Export()
    {
        if (!session.IsConfigured) return (null, "notConfigured");
        try
        {
            var (_, _, bytes) = await AccountCallAsync(
                new JsonObject { ["action"] = "export" }, limit: 32 * 1024 * 1024).ConfigureAwait(false);
            session.Log($"account: export answered ({bytes.Length} bytes)");
            return (bytes, "saved");
        }
        catch (Exception error) { return (null, Result(error)); }
    }

    public Task<string> Delete()
    {
        return Guarded(async () =>
        {
            // The delete was sent before the account changed, so the local session is still
            // forgotten.
            try { await AccountCallAsync(new JsonObject { ["action"] = "delete" }).ConfigureAwait(false); }
            catch (AccountCallException error) when (error.AccountChanged) { /* a new session afterwards: still deleted */ }
            catch (Exception error) { return Result(error); }
            session.Log("account: deleted");
            await ForgetSessionAsync().ConfigureAwait(false);
            return "deleted";
        });
    }

    public Task<string> SignOut() => SignOutAsync();

    private Task<string> SignOutAsync()
    {
        return Guarded(async () =>
        {
            var token = session.CurrentAccessToken;
            if (token != null)
            {
                try
                {
                    await session.AuthCallAsync(HttpMethod.Post, "/auth/v1/logout?scope=local",
                        null, token, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception error) when (error is BackendException or OperationCanceledException)
                { /* forgotten locally even when the server cannot be reached */ }
            }
            session.Log("account: signed out");
            await ForgetSessionAsync().ConfigureAwait(false);
            return "signedOut";
        });
    }

    /// <summary>Drops all account data that lives on this PC.</summary>
    private async Task ForgetSessionAsync()
    {
        string? known;
        lock (gate) known = view?.AccountId;
        // With no view, the session's own account id is used, so its sync data are still
        // forgotten.
        var account = known ?? session.CurrentAccountId;
        if (account != null) Sync.Forget(account);
        Sync.StopPeriodic();
        await session.DropAsync().ConfigureAwait(false);
        // View and pending are cleared only after the session is dropped.
        SetView(null);
        SetPending(null);
        RaiseChanged();
    }

    // ---------------- account calls ----------------

    internal sealed class AccountCallException : Exception
    {
        internal AccountCallException(int status) : base($"account {status}") => Status = status;
        internal AccountCallException() : base("account changed") => AccountChanged = true;
        internal int Status { get; }
        internal bool AccountChanged { get; }
    }

    /// <summary>
    /// An account action: the token is renewed only when the backend
    /// does not accept it, and a request is never sent twice.
    /// </summary>
    private async Task<(JsonObject Json, string Account, byte[] Bytes)> AccountCallAsync(
        JsonObject body, int limit = CloudSession.SmallReply)
    {
        string? stale = null;
        // At most two sends. A 401 on the first renews the token once; a 401 on the second, or any
        // other status, throws. A 200 returns the parsed JSON, the account id of the token used,
        // and the raw body.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var token = await session.TokenAsync(stale, CancellationToken.None).ConfigureAwait(false);
            var account = CloudSession.AccountId(token);
            if (account == null) throw new BackendException(BackendFailure.Service, "no account id");
            // If the renewed token belongs to another account than the refused one, the call is
            // stopped rather than acting on that account. Delete treats this case as done; Result
            // maps it to "signInRequired".
            if (stale != null && CloudSession.AccountId(stale) != account)
                throw new AccountCallException();
            var reply = await session.FunctionAsync(
                "account", token, CloudJson.Content(body), TimeSpan.FromSeconds(30), limit, CancellationToken.None).ConfigureAwait(false);
            switch (reply.Status)
            {
                case 200: return (reply.Json(), account, reply.Body);
                case 401 when stale == null: stale = token; continue;
                default: throw new AccountCallException(reply.Status);
            }
        }
        throw new AccountCallException(401);
    }

    // ---------------- misc ----------------

    internal static string? ErrorCode(JsonObject json) =>
        CloudJson.String(json, "error_code") ?? CloudJson.String(json, "code");

    /// <summary>
    /// Backend codes reach the log only as 1 to 40 ASCII letters, digits, '-' or '_'. "otp_expired"
    /// is kept; "bad code!" becomes "-".
    /// </summary>
    private static string Safe(string? code) =>
        code is { Length: > 0 and <= 40 } && code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? code
            : "-";

    /// <summary>What the window shows when a run has failed.</summary>
    internal static string Result(Exception error) => error switch
    {
        OperationCanceledException => "cancelled",
        AccountCallException { AccountChanged: true } => "signInRequired",
        AccountCallException { Status: 429 } => "rateLimited",
        AccountCallException { Status: 403 } => "signInRequired",
        AccountCallException { Status: 402 } => "planRequired",
        AccountCallException => "unavailable",
        BackendException { Kind: BackendFailure.NotConfigured } => "notConfigured",
        BackendException { Kind: BackendFailure.Offline or BackendFailure.Timeout } => "offline",
        BackendException { Kind: BackendFailure.Busy } => "rateLimited",
        _ => "unavailable",
    };
}
