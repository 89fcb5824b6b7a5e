namespace Selnerex.Cloud;

/// <summary>One utterance's dictation request context.</summary>
public sealed record DictateRequest
{
    /// <summary>Wire allowance for the upload and TLS handshake (ADR 051), made explicit here
    /// rather than inherited from the client timeout.</summary>
    public const double NetworkAllowance = 0.25;

    /// <summary>The edit phase's time bound.</summary>
    public const double EditBudget = 1.9;

    public IReadOnlyList<string> Languages { get; init; } = [];
    /// <summary>clean, verbatim, prompt, code.</summary>
    public string Mode { get; init; } = "clean";
    /// <summary>Plain `AppState.Name`; classification happens at the edge.</summary>
    public string AppName { get; init; } = "";
    /// <summary>
    /// Text context defaults to empty strings, not null, when a caller leaves it unset.
    /// </summary>
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public string Selection { get; init; } = "";
    public IReadOnlyList<string> Words { get; init; } = [];
    /// <summary>`AppState.Extra["prompt"]` for the service-owned prompt mode.</summary>
    public string Transcript { get; init; } = "";
    /// <summary>Remaining operation budget at request start. Inference may not exceed this
    /// client-owned bound because local paste deliberately needs a small safety tail.</summary>
    public int? BudgetMs { get; init; }
    /// <summary>The operation clock at request start. Non-positive means absent.</summary>
    public double Elapsed { get; init; }
    /// <summary>One identity minted per logical utterance, immediately before transfer.</summary>
    public Guid? OperationId { get; init; }
    /// <summary>Account scope for the credentials used by the operation's first provider attempt.
    /// Absent from non-Cloud callers and the wire request.</summary>
    public string? OperationAccountId { get; init; }
}

/// <summary>The one request's whole answer (ADR 051): the pasted `text` is the composed result,
/// `raw` is the faithful transcript, and `flags` carries the service's warning names.</summary>
public sealed record DictateResult(
    string Text,
    string       Raw,
    int             Ms,
    IReadOnlyList<string> Flags,
    string?         Language = null,
    bool     PolishApplied = false);

/// <summary>The cloud dictation failure taxonomy.</summary>
public enum DictateError
{
    /// <summary>
    /// Each member has a stable camelCase string in Code; a new member without its own arm there
    /// reports "server".
    /// </summary>
    NotConfigured,
    Offline,
    Timeout,
    Limit,
    Rejected,
    EditFailed,
    /// <summary>
    /// Server is also the fallback arm in Code and Describe, so any undefined value reads as
    /// server.
    /// </summary>
    Server,
}

/// <summary>Bridges the service's own structured answer onward, message and code VERBATIM.</summary>
public sealed class DictateException : Exception
{
    /// <summary>
    /// Status and Reason default to 0 and null. The message comes from the arguments: Server with
    /// 503 gives "server 503", and Rejected with no reason gives "rejected " with a trailing space.
    /// </summary>
    internal DictateException(DictateError error, int status = 0, string? reason = null)
        : base(Describe(error, status, reason))
    {
        Error = error;
        Status = status;
        Reason = reason;
    }

    public DictateError Error { get; }
    /// <summary>0 unless `server`.</summary>
    public int Status { get; }
    /// <summary>The service's own stable code, carried only for `rejected`.</summary>
    public string? Reason { get; }

    /// <summary>The stable string a caller branches on for recovery copy.</summary>
    public string Code => Error switch
    {
        DictateError.NotConfigured => "notConfigured",
        DictateError.Offline => "offline",
        DictateError.Timeout => "timeout",
        DictateError.Limit => "limit",
        DictateError.Rejected => "rejected",
        DictateError.EditFailed => "editFailed",
        _ => "server",
    };

    /// <summary>
    /// Static because it runs inside the base constructor call, before any instance property is
    /// set.
    /// </summary>
    private static string Describe(DictateError e, int status, string? reason) => e switch
    {
        DictateError.NotConfigured => "not configured",
        DictateError.Offline => "offline",
        DictateError.Timeout => "timeout",
        DictateError.Limit => "limit",
        DictateError.Rejected => $"rejected {reason}",
        DictateError.EditFailed => "edit failed",
        _ => $"server {status}",
    };
}
