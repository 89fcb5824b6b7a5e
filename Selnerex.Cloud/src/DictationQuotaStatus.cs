namespace Selnerex.Cloud;

/// <summary>Today's cloud cleanup quota, as the ledger reports it.</summary>
public sealed record DictationQuotaStatus(
    bool Allowed,
    int Limit,
    int Used,
    bool Unlimited);

/// <summary>
/// A paid dictation reservation.
/// </summary>
public sealed class DictationReservation
{
    /// <summary>
    /// Only this library creates reservations; callers outside it can only read them.
    /// </summary>
    internal DictationReservation(
        Guid id,
        string account,
        DictationQuotaStatus status,
        bool offlinePaid,
        long? holdDeadline)
    {
        Id = id;
        Account = account;
        Status = status;
        OfflinePaid = offlinePaid;
        HoldDeadline = holdDeadline;
    }

    public Guid Id { get; }
    // The account the cloud attributed the dictation to.
    public string Account { get; }
    public DictationQuotaStatus Status { get; }
    public bool OfflinePaid { get; }
    /// <summary>
    /// Internal, so the hold deadline is visible only inside this library.
    /// </summary>
    internal long? HoldDeadline { get; }
}
