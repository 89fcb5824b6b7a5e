using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>The dictation domain and its pinned HTTP contract.</summary>
public sealed class DictateClient
{
    /// <summary>
    /// In seconds. BudgetFor never returns more than Budget, whatever BudgetMs asks for.
    /// </summary>
    public const double DefaultBudget = 7.5;

    /// <summary>What the function documents and enforces as the character caps.</summary>
    internal const int MaxBefore = 1200;
    internal const int MaxAfter = 400;

    /// <summary>The server's clamp on <c>meta.budgetMs</c>, in milliseconds.</summary>
    internal const int TextBudgetMs = 3000;
    /// <summary>
    /// 3000 / 15 = 200 ms, the floor Meta clamps a text budgetMs to.
    /// </summary>
    internal const int MinBudgetMs = TextBudgetMs / 15;

    /// <summary>
    /// The smallest in-place edit box the PC will spend a network call on.
    /// </summary>
    internal const int MinEditFixMs = 500;

    private readonly CloudSession session;
    private readonly Func<bool> isOnline;
    private int warming;

    internal DictateClient(CloudSession session, Func<bool> isOnline, double budget = DefaultBudget)
    {
        this.session = session;
        this.isOnline = isOnline;
        Budget = budget;
    }

    public bool IsConfigured => session.IsConfigured;
    public double Budget { get; }

    public void WarmUp()
    {
        // The flag is claimed last, so a call skipped while offline or unconfigured never leaves
        // it set. A call made during a running warm-up returns at once.
        if (!IsConfigured || !isOnline() || Interlocked.Exchange(ref warming, 1) == 1)
            return;

        _ = Task.Run(async () =>
        {
            long started = session.Clock.GetTimestamp();
            string outcome;
            try
            {
                var (renewedToken, connected) = await session.WarmAsync(CancellationToken.None).ConfigureAwait(false);
                outcome = $"token {(renewedToken ? "renewed" : "cached")}, connection {(connected ? "pinged" : "warm")}";
            }
            catch (BackendException e)
            {
                outcome = $"failed: {e.Kind}";
            }
            catch (Exception e)
            {
                outcome = $"failed: {e.GetType().Name}";
            }
            session.Log($"warm-up: {outcome} ({session.Clock.GetElapsedTime(started).TotalMilliseconds:0} ms)");
            // The flag is cleared after the log line. Every exception is caught above, so the next
            // WarmUp can run.
            Volatile.Write(ref warming, 0);
        });
    }

    public async Task<DictateResult> DictateAsync(
        DictateRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            throw new DictateException(DictateError.NotConfigured, 0, null);

        // No words, no cloud call. The recognisers drop low-confidence output on
        // the device, so silence and noise land here as an empty string rather
        // than as something the model has to politely decline in prose.
        if (request.Transcript.Length == 0)
        {
            session.Log($"dictate: {request.Mode}, not sent (no text: the voice never leaves this PC)");
            throw new DictateException(DictateError.Rejected, 0, "no transcript");
        }

        // Local knowledge first, so an obvious outage does not spend the whole
        // dictation budget discovering what the PC already knows.
        if (!isOnline())
        {
            session.Log("dictate: not sent (no network path)");
            throw new DictateException(DictateError.Offline, 0, null);
        }

        long started = session.Clock.GetTimestamp();
        // An edit is never sent without time left for its fix. When none is left
        // it fails as a timeout and the foreground reports that the edit could
        // not run.
        string mode = request.Mode + " text";
        if (IsTextEdit(request) && EditFixMs(request) is null)
        {
            // Example: an Elapsed of 1.3 logs 600 ms left. EditFixMs still gives (1.9 - 1.3 -
            // 0.25) × 1000 = 350 ms, below the 500 ms floor, so nothing is sent. A NaN or infinite
            // Elapsed logs "no time".
            double left = DictateRequest.EditBudget - request.Elapsed;
            string spare = double.IsFinite(left) ? $"{left * 1000:0} ms" : "no time";
            session.Log($"dictate: {mode}, not sent ({spare} left of the edit budget)");
            throw new DictateException(DictateError.Timeout, 0, null);
        }

        // Example: a dictation with no BudgetMs waits min(7.5, 3.0 + 0.25) = 3.25 s. The deadline
        // runs on session.Clock, so it follows the session's time source.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(BudgetFor(request)), session.Clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            var (result, attempts) = await SendAsync(request, linked.Token).ConfigureAwait(false);
            session.Log($"dictate: {mode}, 200, server {result.Ms} ms, total {session.Clock.GetElapsedTime(started).TotalMilliseconds:0} ms, tries {attempts}, text {result.Text.Length} chars");
            return result;
        }
        // Tell "you stopped" apart from "cloud too slow" before turning anything
        // into the user-visible taxonomy. A caller that cancels is not a failure.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            session.Log($"dictate: {mode}, cancelled ({session.Clock.GetElapsedTime(started).TotalMilliseconds:0} ms)");
            // The rethrown exception carries the caller's token rather than the linked one, so the
            // caller sees its own cancellation.
            throw new OperationCanceledException(cancellationToken);
        }
        catch (Exception exception)
        {
            // This catch also takes the case where the deadline, not the caller, cancelled. That
            // cancellation becomes Timeout, a DictateException passes through unchanged, and
            // anything else becomes Server with no status.
            var failed = exception is DictateException known
                ? known
                : exception is OperationCanceledException
                    ? new DictateException(DictateError.Timeout, 0, null)
                    : new DictateException(DictateError.Server, 0, null);
            session.Log($"dictate: {mode}, failed: {failed.Message} ({session.Clock.GetElapsedTime(started).TotalMilliseconds:0} ms)");
            throw failed;
        }
    }

    /// <summary>
    /// The seconds a dictation may spend waiting on the server: what the caller
    /// set, capped at <see cref="Budget"/> — what a user waits before what was
    /// heard is pasted raw. Zero when what was heard could not be pasted at all:
    /// nothing heard, or an in-place edit left no time for the server to spend on
    /// it. The cancellation path turns that into Timeout.
    /// </summary>
    public double BudgetFor(DictateRequest request)
    {
        if (request.Transcript.Length == 0)
            return 0;

        // An edit is paid only for a fix cheap enough to spend a network call on,
        // and never behind a full dictation's allowance. 0.25 s is the grace on
        // top of the fix box.
        if (IsTextEdit(request))
            return EditFixMs(request) is { } ms ? Math.Min(Budget, ms / 1000.0 + DictateRequest.NetworkAllowance) : 0;

        // BudgetMs is not clamped here. Example: BudgetMs 10000 gives min(7.5, 10.25) = 7.5 s, and
        // BudgetMs 800 gives 1.05 s.
        return Math.Min(Budget, (request.BudgetMs ?? TextBudgetMs) / 1000.0 + DictateRequest.NetworkAllowance);
    }

    /// <summary>
    /// An edit with an empty transcript is not an edit here: Meta sends its before and after text
    /// as for a dictation.
    /// </summary>
    internal static bool IsTextEdit(DictateRequest r)
        => r.Mode == "edit" && r.Transcript.Length > 0;

    /// <summary>
    /// The fix's time box for an edit, in milliseconds: what is left of the
    /// edit's 1.9 s allowance once the elapsed time and 0.25 s of grace are
    /// spent, capped at the requested box and the server's. <c>null</c> when
    /// less than <see cref="MinEditFixMs"/> would be left.
    /// </summary>
    internal static int? EditFixMs(DictateRequest r)
    {
        if (!double.IsFinite(r.Elapsed))
            return null;
        // A negative Elapsed counts as zero, so the largest box is 1650 ms. Example: an Elapsed of
        // 0.4 gives 1250 ms, then BudgetMs caps it (3000 when unset).
        double promised = (DictateRequest.EditBudget - Math.Max(0, r.Elapsed) - DictateRequest.NetworkAllowance) * 1000;
        if (promised < MinEditFixMs)
            return null;
        int box = Math.Min(
            Math.Min((int)Math.Floor(promised), r.BudgetMs ?? TextBudgetMs),
            TextBudgetMs);
        // This is also null when the caller's own BudgetMs is under 500, however much time is
        // left.
        if (box < MinEditFixMs)
            return null;
        return box;
    }

    private async Task<(DictateResult Result, int Attempts)> SendAsync(
        DictateRequest request,
        CancellationToken ct)
    {
        // The body is built once, outside the loop, so the retry replays the identical bytes and
        // boundary.
        var (body, contentType) = Form(request, session.ClientInfo);
        string? refreshFrom = null;

        for (var attempt = 1; attempt <= 2; attempt++)
        {
            string token;
            try
            {
                // The first attempt passes null. The second names the token the server refused
                // with 401.
                token = await session.TokenAsync(refreshFrom, ct).ConfigureAwait(false);
            }
            catch (BackendException tokenFailure)
            {
                throw TokenFailure(tokenFailure);
            }

            // An operation the cloud remembers must keep coming back to the
            // account that reserved it.
            if (request.OperationId is not null
                && (request.OperationAccountId is null || CloudSession.AccountId(token) != request.OperationAccountId))
            {
                throw new DictateException(DictateError.Rejected, 0, "quota account changed");
            }

            // Each attempt gets a new content object over the same body bytes.
            // TryAddWithoutValidation keeps the boundary parameter exactly as Form wrote it.
            var content = new ByteArrayContent(body);
            content.Headers.TryAddWithoutValidation("Content-Type", contentType);

            Reply reply;
            try
            {
                reply = await session.FunctionAsync(
                    "dictate",
                    token,
                    content,
                    TimeSpan.FromSeconds(BudgetFor(request) + 1),
                    1048576,
                    ct).ConfigureAwait(false);
            }
            catch (BackendException failure)
            {
                throw NetworkFailure(failure);
            }

            // The one line that names where a slow dictation spent its time:
            // transcription against the fix, separated from everything else the
            // end-to-end total hides.
            if (StageDiagnostics(reply.Body, reply.Status) is { } timing)
                session.Log(timing);

            if (reply.Status == 200)
                return (Answer(reply.Body), attempt);

            // Only the first 401 is retried. A second 401 goes to Failure and reports Server.
            if (reply.Status == 401 && attempt == 1)
            {
                // The server rejected a token we believed was fresh. Refresh once and
                // replay the same immutable body; the caller's request is untouched.
                refreshFrom = token;
                continue;
            }

            throw Failure(reply.Status, reply.Body);
        }

        throw new DictateException(DictateError.Server, 401, null);
    }

    /// <summary>
    /// The metadata part the function reads: languages, mode, app, and the text
    /// around the caret, clamped here where the durable contract is written down.
    ///
    /// Keys are written in ordinal order, and empty strings are sent explicitly
    /// rather than omitted. The caret-context caps are a contract: the prompt
    /// never sees more than 1200 characters before or 400 after the caret,
    /// whatever a caller hands in. A Unicode grapheme is the unit, so an emoji
    /// cluster is kept or dropped whole.
    /// </summary>
    internal static byte[] Meta(DictateRequest r, string client)
    {
        // The ordinal sort fixes the key order as after, appName, before, budgetMs, client, id,
        // languages, mode, selection, transcript, words, whatever order the keys are set in.
        var meta = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["client"] = client,
            ["languages"] = r.Languages,
            ["mode"] = r.Mode,
            ["appName"] = r.AppName,
            ["selection"] = r.Selection,
            ["words"] = r.Words,
        };

        if (IsTextEdit(r))
        {
            // An edit sends no text around the caret, and always names its fix box.
            meta["before"] = "";
            meta["after"] = "";
            // The 500 fallback appears only when Meta is called for an edit with no fix box.
            // DictateAsync refuses those before sending.
            meta["budgetMs"] = EditFixMs(r) ?? MinEditFixMs;
        }
        else
        {
            meta["before"] = Tail(r.Before, MaxBefore);
            meta["after"] = Head(r.After, MaxAfter);
            // Clamped here as well as on the server, so one slow call can never take
            // a time box the room around it was not allowing for.
            if (r.BudgetMs is { } budget)
                meta["budgetMs"] = Math.Min(TextBudgetMs, Math.Max(MinBudgetMs, budget));
        }

        // The caller's idempotency key, under which a retry resolves to the earlier
        // decision, and the id every quota call names the answer by.
        if (r.OperationId is { } id)
            meta["id"] = id.ToString("D");

        meta["transcript"] = r.Transcript;

        var json = new StringBuilder("{");
        foreach (var (key, value) in meta)
        {
            // Anything beyond the opening brace means an earlier pair was written, so a comma is
            // due.
            if (json.Length > 1) json.Append(',');
            JsonString(json, key);
            json.Append(':');
            switch (value)
            {
                case string s: JsonString(json, s); break;
                case int n: json.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case IEnumerable<string> values:
                    json.Append('[');
                    var first = true;
                    foreach (var v in values)
                    {
                        if (!first) json.Append(',');
                        first = false;
                        JsonString(json, v);
                    }
                    json.Append(']');
                    break;
            }
        }
        json.Append('}');
        // Only quotes, backslashes and control characters are escaped. Every other character goes
        // out as UTF-8 unchanged.
        return Encoding.UTF8.GetBytes(json.ToString());
    }

    /// <summary>A JSON string, escaped by hand so the bytes stay stable.</summary>
    private static void JsonString(StringBuilder json, string text)
    {
        json.Append('"');
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '"': json.Append("\\\""); break;
                case '\\': json.Append("\\\\"); break;
                case '\n': json.Append("\\n"); break;
                case '\r': json.Append("\\r"); break;
                case '\t': json.Append("\\t"); break;
                case '\b': json.Append("\\b"); break;
                case '\f': json.Append("\\f"); break;
                default:
                    if (ch < 0x20) json.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    else json.Append(ch);
                    break;
            }
        }
        json.Append('"');
    }

    /// <summary>The last <paramref name="count"/> characters of <paramref name="s"/>, cut on a grapheme.</summary>
    internal static string Tail(string s, int count)
        => s.Length <= count ? s : TruncateFromStart(s, count);

    /// <summary>The first <paramref name="count"/> characters of <paramref name="s"/>, cut on a grapheme.</summary>
    internal static string Head(string s, int count)
        => s.Length <= count ? s : TruncateToEnd(s, count);

    /// <summary>
    /// The quick length check in Tail and Head holds because a string never has more text elements
    /// than UTF-16 chars. The cap counts text elements, so the result may hold more chars than
    /// count.
    /// </summary>
    private static string TruncateFromStart(string s, int count)
    {
        var info = new StringInfo(s);
        var length = info.LengthInTextElements;
        // Example: with 1300 elements and a count of 1200, elements 100 onward are kept.
        return length > count ? info.SubstringByTextElements(length - count) : s;
    }

    private static string TruncateToEnd(string s, int count)
    {
        var info = new StringInfo(s);
        return info.LengthInTextElements > count ? info.SubstringByTextElements(0, count) : s;
    }

    /// <summary>
    /// The multipart body the function parses: the metadata part, and nothing
    /// else. The boundary is random per request and never occurs in the metadata.
    /// </summary>
    internal static (byte[] Body, string ContentType) Form(DictateRequest r, string client)
    {
        var meta = Meta(r, client);

        string boundary;
        // The boundary is regenerated until its bytes appear nowhere in the metadata, since a
        // match would end the part early.
        do { boundary = "selnerex-" + Guid.NewGuid().ToString("D"); }
        while (meta.AsSpan().IndexOf(Encoding.ASCII.GetBytes(boundary)) >= 0);

        using var form = new MemoryStream();
        form.Write(Encoding.ASCII.GetBytes($"--{boundary}\r\n"));
        form.Write("Content-Disposition: form-data; name=\"meta\"\r\nContent-Type: application/json\r\n\r\n"u8);
        form.Write(meta);
        form.Write("\r\n"u8);
        // The CRLF before the closing delimiter belongs to the delimiter, not to the JSON.
        form.Write(Encoding.ASCII.GetBytes($"--{boundary}--\r\n"));
        return (form.ToArray(), $"multipart/form-data; boundary={boundary}");
    }

    /// <summary>
    /// The elapsed-time line the processing function measures for its stages,
    /// for a 200 or a timed-out 504. The PC keeps it in its log.
    /// </summary>
    internal static string? StageDiagnostics(byte[] body, int status)
    {
        if (status is not (200 or 504))
            return null;
        var answer = CloudJson.Object(body);
        if (answer.Count == 0)
            return null;
        // Here "ms" is read as an object. Answer also accepts a bare number, and then both stages
        // read "unavailable", as negative values do.
        var times = answer["ms"] as JsonObject;
        string Duration(string key) =>
            CloudJson.Int64(times?[key]) is { } ms && ms >= 0
                ? $"{ms} ms"
                : "unavailable";

        // A 504 gives away no flags: the function answers with its timing and
        // every flag false, which would read as "fix applied" in the log.
        if (status == 504)
            return CloudJson.String(answer, "code") == "timeout"
                ? $"dictate stages: Whisper {Duration("asr")} (timeout), Gemini not run, fix not run"
                : null;

        var flags = FlagNames(answer["flags"]);
        // When flags is an array, these are null, and the fix reads "unknown" unless fixed or
        // silence is listed.
        var fallback = CloudJson.String(answer[ "flags"] as JsonObject, "fallback");
        var skipped = CloudJson.String(answer["flags"] as JsonObject, "skipped");

        // The precedence is fixed, then silence, then the fallback reason, then the skip reason.
        var fix = flags.Contains("fixed") ? "applied"
            : flags.Contains("silence") ? "skipped (silence)"
            : fallback switch
            {
                "timeout" => "timeout",
                "guard" => "rejected by guard",
                "upstream" or "busy" or "blocked" or "bad-answer" => "provider failure",
                _ => skipped switch
                {
                    "late" => "skipped (deadline)",
                    "off" => "skipped (disabled)",
                    "verbatim" => "skipped (verbatim)",
                    "short" => "skipped (short)",
                    _ => "unknown",
                },
            };
        return $"dictate stages: Whisper {Duration("asr")}, Gemini {Duration("fix")}, fix {fix}";
    }

    internal static DictateResult Answer(byte[] body)
    {
        var answer = CloudJson.Object(body);
        // The text is what the function pastes: a success without one is the
        // function's bug and the PC's failure to show as-is.
        if (CloudJson.String(answer, "text") is not { } text)
            throw new DictateException(DictateError.Server, 200, null);

        var flags = FlagNames(answer["flags"]);
        // This is checked only once text is present, so a body without text reports Server even
        // when edit-failed is set.
        if (flags.Any(IsEditFailed))
        {
            // The function could not carry the edit out, and every fallback kind
            // it knows would paste the spoken words: an instruction is not text
            // typed into the app.
            throw new DictateException(DictateError.EditFailed, 0, null);
        }

        // raw exists exactly when the fix ran and changed something.
        var original = CloudJson.String(answer, "raw");

        // The server measures its own end-to-end time into the answer; the PC
        // knows its wall clock, so the stopwatch is noise for reporting.
        return new DictateResult(
            text,
            original ?? text,
            Number(answer["ms"]) ?? Number((answer["ms"] as JsonObject)?.Count > 0 ? ((JsonObject)answer["ms"]!)["total"] : null) ?? 0,
            flags,
            CloudJson.String(answer, "lang"),
            original is not null && flags.Contains("fixed"));
    }

    /// <summary>
    /// The flags object reduced to the keys whose value is true or a non-empty
    /// string. An array of names is accepted too, so a richer server never breaks
    /// the client that only wants the flag names it knows.
    /// </summary>
    internal static List<string> FlagNames(JsonNode? value)
    {
        // Array items that are not strings are dropped.
        if (value is JsonArray array)
            return array.OfType<JsonValue>().Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String).Select(v => v.GetValue<string>()).ToList();
        // Example: {"fixed":true,"fallback":"timeout","silence":false,"skipped":""} yields fixed
        // and fallback.
        if (value is JsonObject obj)
            return obj.Where(p => CloudJson.Bool(p.Value) == true || (p.Value as JsonValue)?.GetValueKind() == System.Text.Json.JsonValueKind.String && (p.Value as JsonValue)!.GetValue<string>().Length > 0).Select(p => p.Key).ToList();
        return [];
    }

    /// <summary>Edit-failed is the one flag the foreground reports as its own event.</summary>
    internal static bool IsEditFailed(string name)
    {
        // The match ignores case across the three spellings, so "Edit_Failed" matches.
        var n = name.ToLowerInvariant();
        return n is "edit-failed" or "editfailed" or "edit_failed";
    }

    /// <summary>A JSON number, rounded onto an integer ("12" and 12.0 both), or null.</summary>
    internal static int? Number(JsonNode? value)
    {
        var number = CloudJson.Double(value);
        // Example: 12.5 becomes 13 and -12.5 becomes -13. The 1e9 bound keeps the int cast in
        // range.
        return number is { } n && double.IsFinite(n) && Math.Abs(n) < 1e9
            ? (int)Math.Round(n, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>One failure kind per status, named only by the body's stable code.</summary>
    internal static DictateException Failure(int status, byte[] body)
    {
        var code = ErrorCode(body);
        // An edit-failed code wins over any status.
        if (code is not null && IsEditFailed(code))
            return new DictateException(DictateError.EditFailed, status, null);

        // A 402 or 429 is always Limit. A Rejected message reads like "422 bad-input", or the
        // bare status when there is no code.
        return status switch
        {
            402 or 429 => new DictateException(DictateError.Limit, status, null),
            400 or 413 or 415 or 422 => new DictateException(DictateError.Rejected, status, code is null ? $"{status}" : $"{status} {code}"),
            _ => new DictateException(DictateError.Server, status, null),
        };
    }

    /// <summary>A stable machine code only, so a body echo never becomes a message.</summary>
    internal static string? ErrorCode(byte[] body)
    {
        var answer = CloudJson.Object(body);
        // "code" is tried before "error". A value with uppercase letters, spaces, or more than 40
        // chars is ignored.
        foreach (var key in new[] { "code", "error" })
            if (CloudJson.String(answer, key) is { } value && value.Length is >= 1 and <= 40
                && value.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-'))
                return value;
        return null;
    }

    private static DictateException NetworkFailure(BackendException e) => e.Kind switch
    {
        BackendFailure.Offline => new DictateException(DictateError.Offline, 0, null),
        BackendFailure.Timeout => new DictateException(DictateError.Timeout, 0, null),
        BackendFailure.NotConfigured => new DictateException(DictateError.NotConfigured, 0, null),
        _ => new DictateException(DictateError.Server, 0, null),
    };

    /// <summary>
    /// Unlike a failed call, a failed token fetch reports Busy as Server with 429 and
    /// SignupDisabled as Server with 422.
    /// </summary>
    private static DictateException TokenFailure(BackendException e) => e.Kind switch
    {
        BackendFailure.NotConfigured => new DictateException(DictateError.NotConfigured, 0, null),
        BackendFailure.Offline => new DictateException(DictateError.Offline, 0, null),
        BackendFailure.Timeout => new DictateException(DictateError.Timeout, 0, null),
        BackendFailure.Busy => new DictateException(DictateError.Server, (int)HttpStatusCode.TooManyRequests, null),
        BackendFailure.SignupDisabled => new DictateException(DictateError.Server, (int)HttpStatusCode.UnprocessableEntity, null),
        _ => new DictateException(DictateError.Server, 0, null),
    };
}
