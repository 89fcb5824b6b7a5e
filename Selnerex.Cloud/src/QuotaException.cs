namespace Selnerex.Cloud;

/// <summary>A recognised quota refusal, distinct from backend health failure.</summary>
public sealed class QuotaException : Exception
{
    internal QuotaException(string reason, int status = 0) : base(reason)
    {
        // Status stays 0 unless the thrower passes one.
        Status = status;
    }

    public int Status { get; }
}
