/*
 * Small types for backend calls: an exception carrying a failure kind, an HTTP reply with status,
 * body and optional retry delay, and records for a session and its claims.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

sealed class BackendException : Exception
{
    /// <summary>
    /// Without a message, the exception text is the kind's enum name.
    /// </summary>
    internal BackendException(BackendFailure kind, string? message = null) : base(message ?? kind.ToString()) => Kind = kind;

    internal BackendFailure Kind { get; }
}

sealed record Reply(int Status, byte[] Body, double? RetryAfter)
{
    /// <summary>The body as a JSON object.</summary>
    internal JsonObject Json() => CloudJson.Object(Body);
}

sealed record AuthSession(string Access, string Refresh, int ExpiresIn);

sealed record Claims(string Sub, bool Anonymous, string? Email);
