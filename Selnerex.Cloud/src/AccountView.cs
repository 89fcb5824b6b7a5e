/*
 * Three records hold sign-in state as JSON. AccountView turns account JSON into a UI model,
 * PendingSignIn stores an email code flow with its PKCE verifier and send time, and Pkce builds
 * the verifier and challenge pair. Each Read parses a stored string and returns null instead of
 * throwing when the input is null, is malformed JSON or lacks a required field. Each Json method
 * writes the keys its Read expects, so a saved value can be read back.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>
/// The UI's view of the signed-in account. Build it with <see cref="From"/>.
/// </summary>
internal sealed record AccountView(
    string AccountId,
    bool Anonymous,
    string? Email,
    string? PendingEmail,
    string? FirstName,
    string? LastName,
    string? Plan,
    long? CurrentPeriodEnd,
    bool CanSync)
{
    internal static AccountView From(string accountId, JsonObject json)
    {
        // A plan string that WireJson.IsPlan rejects is stored as null rather than kept.
        var plan = CloudJson.String(json, "plan");
        // A missing anonymous flag counts as true, and a missing canSync counts as false.
        return new(
            accountId,
            Anonymous: CloudJson.Bool(json, "anonymous") ?? true,
            Email: CloudJson.String(json, "email"),
            PendingEmail: CloudJson.String(json, "pendingEmail"),
            FirstName: CloudJson.String(json, "firstName"),
            LastName: CloudJson.String(json, "lastName"),
            Plan: WireJson.IsPlan(plan) ? plan : null,
            CurrentPeriodEnd: CloudJson.Int64(json["currentPeriodEnd"]),
            CanSync: CloudJson.Bool(json, "canSync") ?? false);
    }

    /// <summary>
    /// The accountID key written here is the one Read requires, so the output can go back through
    /// Read. Null properties are written as JSON nulls.
    /// </summary>
    internal JsonObject Json() => new()
    {
        ["accountID"] = AccountId,
        ["anonymous"] = Anonymous,
        ["email"] = Email,
        ["pendingEmail"] = PendingEmail,
        ["firstName"] = FirstName,
        ["lastName"] = LastName,
        ["plan"] = Plan,
        ["currentPeriodEnd"] = CurrentPeriodEnd,
        ["canSync"] = CanSync,
    };

    internal static AccountView? Read(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        try
        {
            // A root that is not an object, or an accountID that CloudJson.String does not return,
            // makes the stored value unreadable.
            if (JsonNode.Parse(raw) is not JsonObject json
                || CloudJson.String(json, "accountID") is not { } accountId)
            {
                return null;
            }

            return From(accountId, json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// An email sign-in that is waiting for its one-time code.
/// </summary>
internal sealed record PendingSignIn(
    string Email,
    PendingSignIn.FlowKind Flow,
    string Verifier,
    double SentAt)
{
    internal const double Lifetime = 900;

    internal enum FlowKind { Link, SignIn, Change }

    /// <summary>
    /// Only SignIn uses the "email" code type. Link and Change both use "email_change".
    /// </summary>
    internal string CodeType => Flow == FlowKind.SignIn ? "email" : "email_change";

    /// <summary>
    /// The default arm maps Change, and also any undefined enum value, to "change".
    /// </summary>
    internal static string Raw(FlowKind flow) => flow switch
    {
        FlowKind.Link => "link",
        FlowKind.SignIn => "signIn",
        _ => "change",
    };

    internal JsonObject Json() => new()
    {
        ["email"] = Email,
        ["flow"] = Raw(Flow),
        ["verifier"] = Verifier,
        ["sentAt"] = SentAt,
    };

    internal static PendingSignIn? Read(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(raw) is not JsonObject json
                || CloudJson.String(json, "email") is not { } email
                || CloudJson.String(json, "verifier") is not { } verifier
                || CloudJson.Double(json["sentAt"]) is not { } sentAt)
            {
                return null;
            }

            // A missing or unknown flow string gives null, which rejects the whole record.
            FlowKind? flow = CloudJson.String(json, "flow") switch
            {
                "link" => FlowKind.Link,
                "signIn" => FlowKind.SignIn,
                "change" => FlowKind.Change,
                _ => null,
            };

            return flow is { } f ? new PendingSignIn(email, f, verifier, sentAt) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>A PKCE verifier and its SHA-256 challenge (RFC 7636).</summary>
internal sealed record Pkce(string Verifier, string Challenge)
{
    internal static Pkce Create()
    {
        // 32 random bytes give 44 Base64 characters with one '=' pad. After trimming, the verifier
        // is 43 characters.
        return From(Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
    }

    internal static Pkce From(string verifier)
    {
        // The verifier is hashed as ASCII bytes, which fits the Base64Url alphabet. The 32-byte
        // digest also encodes to a 43-character challenge.
        var digest = System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return new Pkce(verifier, Base64Url(digest));
    }

    internal static string Base64Url(byte[] data)
    {
        // Standard Base64 is made URL-safe by swapping '+' and '/' for '-' and '_' and dropping
        // the '=' padding.
        return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
