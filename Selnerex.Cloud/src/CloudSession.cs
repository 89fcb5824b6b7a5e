using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>
/// The connection to the backend and the session used for it.
///
/// One access token is live for the process. Every request asks for it: if it is
/// usable it is returned at once. While no token is usable, concurrent callers
/// share one renewal, which runs under the session lease and inside a bounded
/// authentication budget.
/// </summary>
internal sealed partial class CloudSession
{
    // The authentication budget, and how long the connection may go unanswered
    // before a warm-up pings it.
    internal static readonly TimeSpan AuthTimeout = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan WarmPingAfter = TimeSpan.FromSeconds(30);

    // The live project and its publishable key.
    internal const string LiveProject = "https://backend-project.example";
    internal const string LiveKey = "sb_publishable_PLACEHOLDER";

    // The cap for answers that are read whole into memory.
    internal const int SmallReply = 65_536;
    private const string OwnerSecret = "sessionOwner";

    private readonly HttpClient http;
    private readonly ISessionStore store;
    private readonly ISecretStore secrets;
    private readonly Action<string> log;
    private readonly string userAgent;
    private Task<string> renewal;
    private string accessToken;

    // A locally saved rotation whose database write may have been interrupted:
    // (the token saved with, the new token). A later write of the old token
    // resolves to the new one.
    private (string oldToken, string newToken)? unsavedRotation;
    private long issuedAt;
    private TimeSpan usableLifetime;
    private long lastAnswer;
    private bool answered;
    private int renewals;
    private readonly object sessionLock = new();

    internal CloudSession(
        HttpClient http, ISessionStore store, ISecretStore secrets,
        TimeProvider clock, string clientInfo, Action<string>? log = null,
        string project = LiveProject, string key = LiveKey)
    {
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        this.store = store;
        this.secrets = secrets;
        Clock = clock;
        ClientInfo = clientInfo;
        this.log = log ?? (_ => { });
        // The user agent carries the client's version.
        var slash = clientInfo.IndexOf('/');
        userAgent = slash > 0 ? "Selnerex-Windows" + clientInfo.Substring(slash) : "Selnerex-Windows";
        // Without a scheme or a host the project is not configured. A trailing
        // slash is dropped, since every path below supplies one.
        var normalized = (project ?? "").Trim().TrimEnd('/');
        Base = Uri.TryCreate(normalized, UriKind.Absolute, out var parsed)
                && parsed.Scheme is "https" or "http"
                && parsed.Host.Length > 0
            ? normalized
            : "";
        Key = (key ?? "").Trim();
    }

    internal TimeProvider Clock { get; }
    internal string ClientInfo { get; }
    internal string Base { get; }
    internal string Key { get; }
    internal bool IsConfigured => Base.Length > 0 && Key.Length > 0;

    internal void Log(string message) => log("Cloud: " + message);

    // -------------------------------------------------------------- the token

    /// <summary>
    /// The access token for the next request. A usable token other than
    /// <c>replacing</c> is returned at once; otherwise every caller shares one
    /// renewal, waited on for at most the authentication budget as measured by
    /// Clock.
    /// </summary>
    internal async Task<string> TokenAsync(string replacing, CancellationToken ct)
    {
        // An unconfigured session fails before the lock, so it never starts a renewal or counts
        // one.
        if (!IsConfigured) throw new BackendException(BackendFailure.NotConfigured);
        ct.ThrowIfCancellationRequested();
        Task<string> task;
        lock (sessionLock)
        {
            // Only one renewal can be in flight. A token is handed out only while none runs, so a
            // caller never receives a token that a running renewal is about to replace.
            if (renewal is null || renewal.IsCompleted)
            {
                // `replacing` is the token a caller just saw refused. It is never handed back,
                // even while its local lifetime says it is usable.
                if (accessToken is not null && accessToken != replacing &&
                    Clock.GetElapsedTime(issuedAt) < usableLifetime)
                    return accessToken;
                // The token is cleared before the renewal starts, so readers of CurrentAccessToken
                // see null rather than the old token while it runs.
                accessToken = null;
                renewals++;
                renewal = Task.Run(RenewAsync);
                // Every waiter can time out before the renewal ends, which leaves nothing awaiting
                // it.
                ObserveFault(renewal);
            }
            task = renewal;
        }
        try
        {
            // A waiter that times out or is cancelled stops only its own wait. The shared renewal
            // keeps running under its own budget, and later callers can still use its result.
            return await task.WaitAsync(AuthTimeout, Clock, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own token counts as a cancellation.
            throw new OperationCanceledException(ct);
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation is the renewal's own budget or lease wait running out inside
            // the shared task, so it is reported as an auth timeout.
            throw new BackendException(BackendFailure.Timeout, "auth");
        }
        // WaitAsync reports its own deadline as a TimeoutException.
        catch (TimeoutException)
        {
            throw new BackendException(BackendFailure.Timeout, "auth");
        }
        catch (HttpRequestException error)
        {
            throw new BackendException(Classify(error), "auth");
        }
        catch (IOException)
        {
            throw new BackendException(BackendFailure.Offline, "auth");
        }
    }

    /// <summary>
    /// Replaces the live token without waiting for its natural expiry - the
    /// recovery for a request the backend refused for a stale one. One renewal
    /// still runs: a call that finds one in flight shares it.
    /// </summary>
    internal Task<string> RenewNowAsync(CancellationToken ct)
    {
        lock (sessionLock)
            if (renewal is null || renewal.IsCompleted)
                accessToken = null;
        // With the token cleared, this call starts a renewal unless one is already running.
        return TokenAsync(null, ct);
    }

    // The renewals actually started, so a burst of callers can be seen to
    // share one.
    internal int RenewalCount { get { lock (sessionLock) return renewals; } }

    // -------------------------------------------------------- identity

    /// <summary>The access token now held, or null.</summary>
    internal string? CurrentAccessToken { get { lock (sessionLock) return accessToken; } }

    /// <summary>The account on the token now held.</summary>
    internal string? CurrentAccountId
    {
        get
        {
            var token = CurrentAccessToken;
            return token is null ? null : AccountId(token);
        }
    }

    /// <summary>
    /// The account this machine last held a session for, reported only while the
    /// stored refresh token is still the one bound to it and no live token names
    /// another account. The binding is a fingerprint of the refresh token, never
    /// a token; nothing here is verified with the backend.
    /// </summary>
    internal string? OfflineAccountId
    {
        get
        {
            // With no secret store or no binding, there is nothing offline to offer.
            if (!IsConfigured || secrets?.Get(OwnerSecret) is not { } owner) return null;
            string? refresh;
            try { refresh = store.Read(); }
            catch (Exception error) when (
                error is CryptographicException or UnauthorizedAccessException or IOException or BackendException)
            { return null; }
            if (refresh is null) return null;
            // The fingerprint is Base64 and never contains ':', so the first ':' separates it from
            // the account, and any later ':' stays in the account.
            var parts = owner.Split(':', 2);
            // Once the stored refresh token rotates without a rebinding, the fingerprint no longer
            // matches and the binding is ignored.
            if (parts.Length != 2 || parts[0] != Fingerprint(refresh)) return null;
            // A live login for another account must not be offered this account's
            // cached rows while the process is signed in as someone else.
            if (CurrentAccountId is { } current && current != parts[1]) return null;
            return parts[1];
        }
    }

    /// <summary>
    /// Observes a shared operation's fault, so a renewal no one awaits does not
    /// surface as an unobserved task exception.
    /// </summary>
    internal static void ObserveFault(Task task)
    {
        // The continuation runs only on a fault. A cancelled renewal needs no observing.
        if (task.IsCompletedSuccessfully) return;
        _ = task.ContinueWith(
            observed => { var ignored = observed.Exception; },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Renews once. Every caller that found the token unusable shares this
    /// operation, including calls started while it is running. A new operation
    /// starts only after it has completed.
    /// </summary>
    private async Task<string> RenewAsync()
    {
        var started = Clock.GetTimestamp();
        // The budget belongs to the renewal and not to any caller. One caller cancelling must not
        // abort a renewal other callers share.
        using var timeout = new CancellationTokenSource(AuthTimeout, Clock);
        var ct = timeout.Token;
        try
        {
            // The session lease serializes renewal with every other user of the
            // stored session.
            using (await store.AcquireAsync(ct).ConfigureAwait(false))
            {
                // A rotation the store read back as the previous token is
                // completed to the new one before it is used: the refresh token
                // is single-use.
                var refresh = store.Read();
                // A remembered rotation is used only if the store still holds the token it
                // replaced. Otherwise the store has moved on and the rotation is dropped.
                if (unsavedRotation is { } rotation)
                {
                    if (refresh == rotation.oldToken)
                    {
                        store.Save(rotation.newToken);
                        refresh = rotation.newToken;
                    }
                    unsavedRotation = null;
                }
                // An unreadable refresh would be indistinguishable from no
                // account, and the reset below would open a new anonymous one.
                if (refresh is not null && !ValidToken(refresh))
                    throw new BackendException(BackendFailure.Storage, "unreadable refresh token");
                AuthSession session = null;
                var refreshed = false;
                if (refresh is not null)
                {
                    session = await AuthenticateAsync(refresh, ct).ConfigureAwait(false);
                    // A refused token unbinds the offline owner before the fallback below, so the
                    // old account's rows are no longer offered.
                    if (session is null)
                    {
                        Log("auth: the refresh token was refused; a new anonymous account");
                        secrets?.Remove(OwnerSecret);
                    }
                    else refreshed = true;
                }
                // With no stored token or a refused one, the call with null must produce a
                // session. A null answer here is an invalid response.
                if (session is null)
                    session = await AuthenticateAsync(null, ct).ConfigureAwait(false)
                        ?? throw new BackendException(BackendFailure.InvalidResponse, "auth");
                // The rotation is remembered until its save completes, so a save
                // that fails after the service rotated the token is completed by
                // the next renewal.
                unsavedRotation = (refresh, session.Refresh);
                store.Save(session.Refresh);
                // This line is reached only after Save returns. If Save throws, the rotation stays
                // remembered for the next renewal, which completes it under the lease.
                unsavedRotation = null;
                // The owner is bound before the token is installed, so by the time a token is
                // live, the binding matches the refresh token just saved.
                BindOwner(session);
                Install(session);
                Log($"auth: {(refreshed ? "refreshed" : "a new anonymous account")} " +
                    $"({Clock.GetElapsedTime(started).TotalMilliseconds:0} ms)");
                return session.Access;
            }
        }
        catch (Exception error) when (error is CryptographicException or UnauthorizedAccessException or IOException)
        {
            // Storage failures become a Storage failure. Timeouts and BackendExceptions pass
            // through unchanged, and TokenAsync maps them.
            throw new BackendException(BackendFailure.Storage, "");
        }
    }

    private void Install(AuthSession session)
    {
        lock (sessionLock)
        {
            accessToken = session.Access;
            // For example, expires_in 3600 gives a usable lifetime of 3300 s, and 400 gives 200 s.
            // Half the lifetime is taken whenever that is less than 300 s.
            issuedAt = Clock.GetTimestamp();
            // Well inside the real lifetime, so a token never dies mid-upload.
            usableLifetime = TimeSpan.FromSeconds(session.ExpiresIn - Math.Min(300, session.ExpiresIn / 2.0));
        }
    }

    /// <summary>
    /// Binds the persisted session to its account, so a later read can name the
    /// cached rows it may use with no login in process. The account comes from
    /// the token the service just issued, never from a name; what is written is
    /// a fingerprint of the refresh token and that account.
    /// </summary>
    private void BindOwner(AuthSession session)
    {
        if (secrets is null) return;
        try
        {
            if (AccountId(session.Access) is { } account)
                secrets.Set(OwnerSecret, Fingerprint(session.Refresh) + ":" + account);
            else
                secrets.Remove(OwnerSecret);
        }
        // The binding is the offline read path; losing it costs offline sync for
        // this session and nothing else.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        { Log("auth: the session's owner could not be kept"); }
    }

    // -------------------------------------------- detached (for opening/closing)

    /// <summary>
    /// Adopts a session established elsewhere, under the session lease. The
    /// refresh token stored before it is handed to <c>keepAnonymous</c> when the
    /// live session is anonymous or absent. A save that fails leaves the new
    /// session in memory only.
    /// </summary>
    internal async Task KeepAsync(AuthSession session, Action<string?> keepAnonymous, CancellationToken ct)
    {
        using var timeout = new CancellationTokenSource(AuthTimeout, Clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        // The lease keeps a renewal from rotating the single-use refresh token
        // under this save.
        IDisposable lease;
        try
        {
            // Waiting for the lease is bounded by both the caller and the auth budget.
            lease = await store.AcquireAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { throw new OperationCanceledException(ct); }
        catch (OperationCanceledException)
        { throw new BackendException(BackendFailure.Timeout, "session lease"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw new BackendException(BackendFailure.Storage, ""); }
        using (lease)
        {
            string? retained = null;
            try { retained = store.Read(); }
            catch (Exception error) when (
                error is CryptographicException or UnauthorizedAccessException or IOException) { }
            // A live token whose claims cannot be read counts as anonymous, so the retained token
            // is still handed over.
            if (keepAnonymous is not null && retained is not null && ValidToken(retained))
            {
                var live = CurrentAccessToken;
                if (live is null || (Claims(live)?.Anonymous ?? true))
                    keepAnonymous(retained);
            }
            try
            {
                // `retained` may be null. If the save fails, the next renewal reads null again,
                // matches it, and saves the new token.
                unsavedRotation = (retained, session.Refresh);
                store.Save(session.Refresh);
                unsavedRotation = null;
                BindOwner(session);
            }
            catch (Exception error) when (error is CryptographicException or UnauthorizedAccessException or IOException)
            { Log("auth: the new session could not be saved; it is kept in memory"); }
            // The session is installed even when saving failed, so the process stays signed in
            // until it ends.
            Install(session);
        }
    }

    /// <summary>A fresh read of the store's refresh token, under its lease.</summary>
    internal async Task<string> StoredRefreshAsync(CancellationToken ct)
    {
        using (await store.AcquireAsync(ct).ConfigureAwait(false)) return store.Read();
    }

    /// <summary>
    /// An authentication call with a small answer cap. An answer that cannot be
    /// read comes back as an empty body with its status.
    /// </summary>
    internal async Task<(int status, JsonObject body)> AuthCallAsync(
        HttpMethod method, string pathAndQuery, JsonObject body, string bearer, CancellationToken ct)
    {
        var reply = await SendAsync(method, pathAndQuery,
            body is null ? null : CloudJson.Content(body),
            bearer: bearer, AuthTimeout, SmallReply, ct, unreadableAsEmpty: true).ConfigureAwait(false);
        return (reply.Status, reply.Json());
    }

    /// <summary>
    /// Trades a refresh token for a session on its own connection - the running
    /// session's token pair is never touched, and nothing is retried inside.
    /// <c>null</c> means the service did not accept the token; every other
    /// failure surfaces as its own.
    /// </summary>
    internal async Task<AuthSession> RefreshDetachedAsync(string refresh, CancellationToken ct)
    {
        var (status, body) = await AuthCallAsync(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token",
            new JsonObject { ["refresh_token"] = refresh }, bearer: null, ct).ConfigureAwait(false);
        // These statuses mean the token itself was refused. Rate limits and other statuses are
        // failures the caller may retry later.
        if (status is 400 or 401 or 403) return null;
        if (status == 429) throw new BackendException(BackendFailure.Busy, "auth 429");
        if (status != 200) throw new BackendException(BackendFailure.Service, $"auth {status}");
        return SessionFrom(body) ?? throw new BackendException(BackendFailure.Service, "auth: no session in the answer");
    }

    internal static AuthSession SessionFrom(JsonObject json)
    {
        var access = CloudJson.String(json, "access_token");
        var refresh = CloudJson.String(json, "refresh_token");
        if (!ValidToken(access) || !ValidToken(refresh)) return null;
        // A missing expiry, a non-numeric one, one outside int, or one of zero or less falls back
        // to 3600 s.
        var expires = 3600;
        if (json["expires_in"] is JsonValue value && value.GetValueKind() == JsonValueKind.Number &&
            value.TryGetValue<int>(out var seconds) && seconds > 0) expires = seconds;
        return new AuthSession(access, refresh, expires);
    }

    /// <summary>
    /// The only shape that may become a token: printable ASCII without spaces or
    /// control characters, with a generous ceiling instead of a realistic one.
    /// </summary>
    internal static bool ValidToken(string token)
        => token is { Length: > 0 and <= 16384 } && token.All(c => c is >= '!' and <= '~');

    // ------------------------------------------------------------ HTTP plumbing

    /// <summary>
    /// Makes sure a token is held and, when nothing has been answered for a
    /// while, pings the service so the connection is warm. Reports whether a
    /// renewal ran and whether a ping was sent.
    /// </summary>
    internal async Task<(bool renewed, bool pinged)> WarmAsync(CancellationToken ct)
    {
        var before = RenewalCount;
        await TokenAsync(null, ct).ConfigureAwait(false);
        var renewed = RenewalCount != before;
        bool ping;
        lock (sessionLock)
            ping = !answered || Clock.GetElapsedTime(lastAnswer) > WarmPingAfter;
        if (!ping) return (renewed, false);
        try
        {
            await SendAsync(HttpMethod.Get, "/auth/v1/health", null, null,
                TimeSpan.FromSeconds(5), SmallReply, ct).ConfigureAwait(false);
        }
        catch (BackendException) { }
        return (renewed, true);
    }

    /// <summary>
    /// Sends one request and reads its answer up to <c>limit</c>. Nothing is
    /// retried. Transport failures, timeouts and redirects to another host come
    /// back as <see cref="BackendException"/>; with <c>unreadableAsEmpty</c> an
    /// answer that cannot be read is an empty body.
    /// </summary>
    internal async Task<Reply> SendAsync(HttpMethod method, string pathAndQuery, HttpContent content, string bearer,
        TimeSpan timeout, int limit, CancellationToken ct, bool unreadableAsEmpty = false)
    {
        if (!IsConfigured)
        {
            content?.Dispose();
            throw new BackendException(BackendFailure.NotConfigured, "");
        }
        var started = Clock.GetTimestamp();
        // Only the path is logged, so query values never reach the log.
        var path = pathAndQuery.Split('?', 2)[0];
        using var deadline = new CancellationTokenSource(timeout, Clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        using var request = Request(method, pathAndQuery, content, bearer);
        var status = 0;
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            // Only the headers are awaited here, so the body is read solely through the capped
            // ReadAsync.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            status = (int)response.StatusCode;
            // With redirects followed, RequestMessage carries the final address. An answer from
            // elsewhere is refused before its body is read and is not counted as an answer.
            if (Redirected(response))
            {
                Note(method.Method, path, status + " redirected", started);
                throw new BackendException(BackendFailure.Transport, "redirected");
            }
            byte[] body;
            try
            {
                body = await ReadAsync(response, limit, linked.Token).ConfigureAwait(false);
            }
            catch (BackendException) when (unreadableAsEmpty)
            {
                body = Array.Empty<byte>();
            }
            // This is recorded only after the body has been read, so a cut-off answer does not
            // delay the next warm-up ping.
            Answered();
            Note(method.Method, path, status.ToString(), started);
            // Only the delta form of Retry-After is kept. The date form gives null.
            return new Reply(status, body, response.Headers.RetryAfter?.Delta?.TotalSeconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Note(method.Method, path, "cancelled", started);
            throw new OperationCanceledException(ct);
        }
        catch (OperationCanceledException)
        {
            Note(method.Method, path, "timeout", started);
            throw new BackendException(BackendFailure.Timeout, path);
        }
        catch (HttpRequestException error)
        {
            var kind = Classify(error);
            Note(method.Method, path, Brief(kind), started);
            throw new BackendException(kind, path);
        }
        catch (IOException)
        {
            // A status of 0 means no headers arrived. Otherwise the connection broke during the
            // body.
            Note(method.Method, path, status == 0 ? "offline" : status + " cut off", started);
            throw new BackendException(BackendFailure.Offline, path);
        }
        catch (BackendException error) when (error.Kind == BackendFailure.InvalidResponse)
        {
            Note(method.Method, path, status + " unreadable", started);
            throw;
        }
    }

    // An answer that came from another host than the project's was redirected.
    private bool Redirected(HttpResponseMessage response)
        => response.RequestMessage?.RequestUri is { } uri
           && !string.Equals(uri.GetLeftPart(UriPartial.Authority),
               new Uri(Base).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);

    /// <summary>Calls one of the project's own functions with the given token.</summary>
    internal Task<Reply> FunctionAsync(string name, string token, HttpContent content, TimeSpan timeout, int limit,
        CancellationToken ct)
        => SendAsync(HttpMethod.Post, "/functions/v1/" + name, content, token, timeout, limit, ct);

    private HttpRequestMessage Request(HttpMethod method, string pathAndQuery, HttpContent content, string bearer)
    {
        var message = new HttpRequestMessage(method, Base + pathAndQuery) { Content = content };
        message.Headers.Add("apikey", Key);
        message.Headers.Add("x-client-info", ClientInfo);
        message.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        // Every caller reads JSON, so the preference is stated rather than left
        // to a default.
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (bearer is not null)
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return message;
    }

    private void Answered()
    {
        lock (sessionLock) { lastAnswer = Clock.GetTimestamp(); answered = true; }
    }

    private void Note(string method, string path, string outcome, long started)
        => Log($"net: {method} {path} {outcome} ({Clock.GetElapsedTime(started).TotalMilliseconds:0} ms)");

    /// <summary>
    /// The answer, capped whether or not it declares a length, and read only to
    /// one buffer past that cap.
    /// </summary>
    internal static async Task<byte[]> ReadAsync(HttpResponseMessage response, int limit, CancellationToken ct)
    {
        // A declared length over the cap is refused without reading the body. An undeclared length
        // is caught by the loop below.
        if (response.Content.Headers.ContentLength is { } declared && declared > limit)
            throw new BackendException(BackendFailure.InvalidResponse, "too large");
        using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // A cap of 1000 gives a 1001-byte buffer. Larger caps read in 65,537-byte chunks, checked
        // after each one.
        var buffer = new byte[Math.Min(limit + 1, 65_537)]; // one past the largest cap
        using var output = new MemoryStream();
        // Reading stops as soon as the cap is passed.
        while (true)
        {
            var count = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (count == 0) break;
            output.Write(buffer, 0, count);
            // A body of exactly `limit` bytes is accepted. One byte more is refused.
            if (output.Length > limit) throw new BackendException(BackendFailure.InvalidResponse, "too large");
        }
        return output.ToArray();
    }

    internal static BackendFailure Classify(HttpRequestException error)
    {
        // The 'when' filter stops at the first match, so these request errors mean offline
        // whatever the inner exception says.
        if (error.HttpRequestError is HttpRequestError.NameResolutionError
            or HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError)
            return BackendFailure.Offline;
        for (Exception cause = error.InnerException; cause is not null; cause = cause.InnerException)
        {
            if (cause is SocketException or IOException) return BackendFailure.Offline;
            if (cause is TimeoutException) return BackendFailure.Timeout;
        }
        // No answer either way.
        return BackendFailure.Transport;
    }

    internal static string Brief(BackendFailure kind) => kind switch
    {
        BackendFailure.Offline => "offline",
        BackendFailure.Timeout => "timeout",
        _ => "no answer",
    };

    /// <summary>
    /// The claims of a service-issued token, read without verifying them here.
    /// A token without an explicit anonymous claim counts as anonymous when it
    /// carries no email.
    /// </summary>
    internal static string? AccountId(string token) => Claims(token)?.Sub;

    internal static Claims Claims(string token)
    {
        // Only a token with three dot-separated parts is parsed. Anything else has no claims.
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        // This converts Base64url to standard Base64.
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        // The payload is padded to a multiple of 4. For example, length 10 gets "==" and length 12
        // gets nothing.
        payload += new string('=', (4 - payload.Length % 4) % 4);
        try
        {
            if (JsonNode.Parse(Convert.FromBase64String(payload)) is not JsonObject json) return null;
            var subject = CloudJson.String(json, "sub");
            // A payload without a subject is treated as unreadable.
            if (subject is not { Length: > 0 }) return null;
            var email = CloudJson.String(json, "email") is { Length: > 0 } address ? address : null;
            // An explicit is_anonymous claim wins. Without one, a token counts as anonymous only
            // when it carries no email.
            return new Claims(subject, CloudJson.Bool(json, "is_anonymous") ?? email is null, email);
        }
        catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException) { return null; }
    }

    private static string Fingerprint(string refresh)
        => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(refresh)));
}
