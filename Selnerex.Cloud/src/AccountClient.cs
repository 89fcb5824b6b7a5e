/*
 * Defines the string codes the app uses to report how an account call ended, the reasons a backend
 * call can fail, and the exact error texts the backend returns for billing. The three sets are
 * separate constant groups, with no shared state or calls between them.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

// How the app reports a finished call.
public static class AccountResult
{
    public const string Sent = "sent";
    public const string SignedIn = "signedIn";
    public const string Pending = "pending";
    public const string InvalidEmail = "invalidEmail";
    public const string InvalidCode = "invalidCode";
    public const string RateLimited = "rateLimited";
    public const string Offline = "offline";
    public const string Unavailable = "unavailable";
    public const string NotConfigured = "notConfigured";
    public const string NothingPending = "nothingPending";
    public const string Saved = "saved";
    public const string Invalid = "invalid";
    public const string Cancelled = "cancelled";
    public const string Synced = "synced";
    public const string PlanRequired = "planRequired";
    public const string SignInRequired = "signInRequired";
    public const string Busy = "busy";
    public const string Deleted = "deleted";
    public const string SignedOut = "signedOut";
    public const string Failed = "failed";
}

// Why a backend call failed.
internal enum BackendFailure
{
    /// <summary>
    /// Members take their integer values from their order, starting at zero, so inserting a member
    /// renumbers every member after it.
    /// </summary>
    NotConfigured,
    Offline,
    Timeout,
    Busy,
    SignupDisabled,
    Service,
    Transport,
    InvalidResponse,
    Storage,
}

// The billing error strings the backend sends back.
internal static class BillingError
{
    /// <summary>
    /// Each value is the literal text the backend sends, so any change of wording or case here
    /// makes it differ from what arrives.
    /// </summary>
    internal const string Unavailable = "billing unavailable";
    internal const string InvalidCode = "invalid restore code";
    internal const string AlreadyPaid = "already subscribed";
    internal const string InvalidCheckout = "invalid checkout link";
}
