using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

// The rest of DictationQuotaClient: the online reservation and the offline paid lease.
public sealed partial class DictationQuotaClient
{
    /// <summary>
    /// How long a reservation is held: longer than the longest recording (600 s) with its
    /// recognition and paste.
    /// </summary>
    static readonly TimeSpan Hold = TimeSpan.FromMinutes(15);

    async Task<DictationReservation> ReserveOnlineAsync(Guid id, CancellationToken ct)
    {
        var (token, account) = await CredentialsAsync(ct).ConfigureAwait(false);
        var started = session.Clock.GetTimestamp();
        // A release is journaled before the reserve is sent and held back while the dictation
        // runs, so a hold that is never settled (a crash, a lost answer) is freed later. Settle
        // replaces it and lets it go.
        lock (gate)
        {
            active.Add(id);
            Journal(account, id, Settlement.Release.Journal);
        }
        DictationQuotaStatus status;
        try
        {
            status = await RequestAsync("reserve", id, account, token, null, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            lock (gate) active.Remove(id);
            ScheduleRetry();
            throw;
        }
        // A refused reservation holds nothing, so there is nothing to release.
        if (!status.Allowed)
            lock (gate) { active.Remove(id); Forget(id, account); }
        return new(id, account, status, false,
            started + (long)(Hold.TotalSeconds * session.Clock.TimestampFrequency));
    }

    /// <summary>
    /// Keeps or revokes the offline paid lease from an observed billing period. Observations are
    /// ordered by when their request started, so an older answer never overrides a newer one.
    /// </summary>
    void RecordPeriod(string? plan, long? periodEnd, string account, long requestedAt)
    {
        lock (gate)
        {
            if (observedAt.TryGetValue(account, out var last) && requestedAt < last) return;
            observedAt[account] = requestedAt;
            try
            {
                if (Valid(plan, periodEnd, NowMs()))
                {
                    secrets.Set(LeaseKey(account),
                        new JsonObject { ["plan"] = plan, ["currentPeriodEnd"] = periodEnd }.ToJsonString());
                    state.Remove(RevokedKey(account));
                }
                else
                {
                    state.Set(RevokedKey(account), true);
                    secrets.Remove(LeaseKey(account));
                }
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException or CryptographicException)
            { session.Log("quota: the paid period could not be kept"); }
        }
    }
}
