// Stand-in: the in-memory state of the stand-in cloud server (see CloudServer.cs) and its sign-in
// service: anonymous accounts, refresh tokens that are used once, e-mail codes and links (kept here,
// where the test that asked for one reads it, and handed to Mailed, since no mail is sent), and three-part access tokens
// signed with a key of its own.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Selnerex.Stubs;

/// <summary>A code and link the server "mailed": the test that asked for it reads it here.</summary>
public sealed class Mail
{
    public required string Email { get; init; }
    /// <summary>"email" (sign-in) or "email_change" (an account adding or changing its address).</summary>
    public required string Type { get; init; }
    public required string Code { get; init; }
    /// <summary>The link in the mail (redirect_to?code=…), or null when no redirect was given.</summary>
    public string? Link { get; init; }
    internal string AccountId { get; init; } = "";
    internal string AuthCode { get; init; } = "";
    internal string? Challenge { get; init; }
    internal bool Used { get; set; }
}

public sealed partial class CloudState
{
    public const string DefaultKey = "stand-in-key";

    /// <summary>The key every request must carry in its apikey header.</summary>
    public string Key { get; init; } = DefaultKey;
    /// <summary>The free words a day.</summary>
    public int FreeWords { get; init; } = 2000;
    /// <summary>How many anonymous accounts may be opened an hour.</summary>
    public int SignupsPerHour { get; init; } = 30;
    /// <summary>How long before another mail of one kind goes to one address.</summary>
    public TimeSpan MailInterval { get; init; } = TimeSpan.FromSeconds(60);
    public int AccessSeconds { get; init; } = 3600;
    /// <summary>Told of each mail as it is "sent"; the program prints it.</summary>
    public Action<Mail>? Mailed { get; init; }

    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    private readonly List<Mail> mails = [];
    private readonly Dictionary<(string, string), DateTimeOffset> mailed = new();
    private readonly List<DateTimeOffset> signups = [];
    private byte[] signingKey = RandomNumberGenerator.GetBytes(32);

    private sealed class Session(string id, string accountId, string refresh)
    {
        internal string Id { get; } = id;
        internal string AccountId { get; } = accountId;
        internal string Refresh { get; set; } = refresh;
    }

    // ------------------------------------------------------------ what a test may do

    /// <summary>The last mail sent to the address, or null.</summary>
    public Mail? LastMail(string email)
    {
        lock (gate) return mails.LastOrDefault(m => Same(m.Email, email));
    }

    /// <summary>Sets the plan of the account with this address (a test's own call; nothing is paid here).</summary>
    public void SetPlan(string email, string plan, long? periodEnd)
    {
        lock (gate)
        {
            var account = accounts.Values.First(a => Same(a.Email, email));
            account.Plan = plan;
            account.PeriodEnd = periodEnd;
        }
    }

    /// <summary>Signs with a new key, so every access token issued so far is refused with 401.</summary>
    public void RotateSigningKey()
    {
        lock (gate) signingKey = RandomNumberGenerator.GetBytes(32);
    }

    // ------------------------------------------------------------ /auth/v1

    internal Answer Signup()
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            signups.RemoveAll(t => now - t > TimeSpan.FromHours(1));
            if (signups.Count >= SignupsPerHour) return Error(429, "over_request_rate_limit");
            signups.Add(now);
            var account = new Account { Id = Guid.NewGuid().ToString("D") };
            accounts[account.Id] = account;
            return new Answer(200, SessionJson(account, NewSession(account)));
        }
    }

    internal Answer Refresh(JsonObject body)
    {
        lock (gate)
        {
            // A refresh token is used once: the answer carries its successor.
            var token = Str(body, "refresh_token");
            var session = sessions.Values.FirstOrDefault(s => s.Refresh == token);
            if (token is null || session is null || !accounts.TryGetValue(session.AccountId, out var account))
                return Error(400, "refresh_token_not_found");
            session.Refresh = Token();
            return new Answer(200, SessionJson(account, session));
        }
    }

    internal Answer Pkce(JsonObject body)
    {
        lock (gate)
        {
            var mail = mails.FirstOrDefault(m => !m.Used && m.AuthCode == Str(body, "auth_code"));
            if (mail?.Challenge is null || Str(body, "code_verifier") is not { } verifier
                || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != mail.Challenge)
                return Error(400, "flow_state_not_found");
            return Confirm(mail);
        }
    }

    internal Answer Verify(JsonObject body)
    {
        lock (gate)
        {
            var mail = mails.FirstOrDefault(m => !m.Used && m.Type == Str(body, "type") && Same(m.Email, Str(body, "email"))
                && m.Code == Str(body, "token"));
            return mail is null ? Error(403, "otp_expired") : Confirm(mail);
        }
    }

    /// <summary>A used code or link: the address is confirmed and a new session answers.</summary>
    private Answer Confirm(Mail mail)
    {
        // Every code of this kind sent to the address is spent with it.
        foreach (var sent in mails.Where(m => m.Type == mail.Type && Same(m.Email, mail.Email))) sent.Used = true;
        if (!accounts.TryGetValue(mail.AccountId, out var account)) return Error(404, "user_not_found");
        if (mail.Type == "email_change")
        {
            if (ByEmail(mail.Email) is { } other && other != account) return Error(422, "email_exists");
            account.Email = mail.Email;
            account.Anonymous = false;
            account.PendingEmail = null;
        }
        return new Answer(200, SessionJson(account, NewSession(account)));
    }

    internal Answer UpdateUser(string? bearer, JsonObject body, string? redirect)
    {
        lock (gate)
        {
            if (Caller(bearer) is not { } caller) return Error(401, "bad_jwt");
            var account = caller.Account;
            if (body["data"] is JsonObject data && Str(data, "locale") is { } locale) account.Locale = locale;
            if (Str(body, "email") is { } email)
            {
                if (ByEmail(email) is { } other && other != account) return Error(422, "email_exists");
                if (!MayMail(email, "email_change")) return Error(429, "over_email_send_rate_limit");
                account.PendingEmail = email;
                Send(email, "email_change", account, Str(body, "code_challenge"), redirect);
            }
            return new Answer(200, UserJson(account));
        }
    }

    internal Answer Otp(JsonObject body, string? redirect)
    {
        lock (gate)
        {
            // Only an existing account is signed in here; create_user is always false from the client.
            if (Str(body, "email") is not { } email) return Error(400, "validation_failed");
            if (ByEmail(email) is not { } account) return Error(422, "otp_disabled");
            if (!MayMail(email, "email")) return Error(429, "over_email_send_rate_limit");
            Send(email, "email", account, Str(body, "code_challenge"), redirect);
            return new Answer(200, new JsonObject());
        }
    }

    internal Answer Logout(string? bearer)
    {
        lock (gate)
        {
            if (Caller(bearer) is not { } caller) return Error(401, "bad_jwt");
            sessions.Remove(caller.Session.Id);
            return new Answer(204, null);
        }
    }

    private bool MayMail(string email, string type)
    {
        var now = DateTimeOffset.UtcNow;
        var key = (email.ToLowerInvariant(), type);
        if (mailed.TryGetValue(key, out var last) && now - last < MailInterval) return false;
        mailed[key] = now;
        return true;
    }

    private void Send(string email, string type, Account account, string? challenge, string? redirect)
    {
        var authCode = Token();
        var mail = new Mail
        {
            Email = email,
            Type = type,
            Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture),
            Link = redirect is null ? null : redirect + "?code=" + authCode,
            AccountId = account.Id,
            AuthCode = authCode,
            Challenge = challenge,
        };
        mails.Add(mail);
        Mailed?.Invoke(mail);
    }

    // ------------------------------------------------------------ sessions and tokens

    private Session NewSession(Account account)
    {
        var session = new Session(Guid.NewGuid().ToString("D"), account.Id, Token());
        sessions[session.Id] = session;
        return session;
    }

    private JsonObject SessionJson(Account account, Session session)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject
        {
            ["sub"] = account.Id,
            ["email"] = account.Email,
            ["is_anonymous"] = account.Anonymous,
            ["session_id"] = session.Id,
            ["role"] = "authenticated",
            ["iat"] = now,
            ["exp"] = now + AccessSeconds,
        };
        var unsigned = Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "."
            + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return new JsonObject
        {
            ["access_token"] = unsigned + "." + Sign(unsigned),
            ["token_type"] = "bearer",
            ["expires_in"] = AccessSeconds,
            ["expires_at"] = now + AccessSeconds,
            ["refresh_token"] = session.Refresh,
            ["user"] = UserJson(account),
        };
    }

    private static JsonObject UserJson(Account account) => new()
    {
        ["id"] = account.Id,
        ["email"] = account.Email,
        ["new_email"] = account.PendingEmail,
        ["is_anonymous"] = account.Anonymous,
        ["user_metadata"] = new JsonObject { ["locale"] = account.Locale },
    };

    private string Sign(string unsigned) => Base64Url(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(unsigned)));

    /// <summary>The account and session of a live access token signed with the current key, or null.</summary>
    private (Account Account, Session Session)? Caller(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Sign(parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        var claims = JsonNode.Parse(FromBase64Url(parts[1])) as JsonObject;
        if (claims?["exp"]?.GetValue<long>() is not { } exp || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            || !sessions.TryGetValue(Str(claims, "session_id") ?? "", out var session)
            || !accounts.TryGetValue(session.AccountId, out var account))
            return null;
        return (account, session);
    }

    // ------------------------------------------------------------ small helpers

    private Account? ByEmail(string email) => accounts.Values.FirstOrDefault(a => Same(a.Email, email));

    private static bool Same(string? a, string? b) => a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static Answer Error(int status, string code) =>
        new(status, new JsonObject { ["code"] = code, ["error_code"] = code });

    private static string? Str(JsonObject? json, string name) =>
        json?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }
}
