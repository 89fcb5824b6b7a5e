namespace Selnerex.Updates;

/// The timing half of update discovery: when polling is due, how long a failing run backs off,
/// and when focus may trigger a check. Mirrors the `OnTick` rules of `WindowsUpdateEngine`.
/// Pure state behind an injected clock (ms since process start) — the host's
/// `OnTick` calls `UntilDue`/`Started`/`Finished` and answers in the engine's own events.
/// The server half is `worker/cloud/src/update.js` (the recorded windows decide that contract).
public sealed class UpdateCheckPolicy(Func<TimeSpan> clock)
{
    public TimeSpan? LastStart { get; private set; }
    public int Failures { get; private set; }

    /// First check shortly after launch; `Finished` settles the real next deadline.
    private TimeSpan nextDue = clock() + FirstCheck;
    /// <summary>
    /// MinValue lets automatic downloads through until the first download failure.
    /// </summary>
    private TimeSpan downloadRetryAt = TimeSpan.MinValue;
    public int DownloadFailures { get; private set; }

    public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan Throttle = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan FirstBackoff = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(4);

    /// How long until the next scheduled check (zero while one is in flight).
    public TimeSpan UntilDue
    {
        get
        {
            var wait = nextDue - clock();
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }
    }

    /// Focus-triggered checks are capped at one per `Throttle` no matter how often the user
    /// switches apps.
    public bool MayCheckOnFocus => LastStart is { } started && clock() - started >= Throttle;

    /// <summary>
    /// Nothing here moves nextDue, so UntilDue stays zero until Finished sets the next deadline.
    /// </summary>
    public void Started() => LastStart = clock();

    /// Success keeps the normal cadence and clears the backoff streak; failure backs off.
    public void Finished(bool ok)
    {
        // A success schedules the next check 10 minutes from now, whatever the streak was.
        if (ok) { Failures = 0; nextDue = clock() + Every; return; }
        Failures++;
        nextDue = clock() + Backoff(Failures);
    }

    /// Doubling with a cap: 30, 60, 120, 240, 240… minutes. Zero failures = no backoff.
    public static TimeSpan Backoff(int failures)
    {
        if (failures <= 0) return TimeSpan.Zero;
        var delay = FirstBackoff.Ticks;
        // For example, 3 failures give 30→60→120 minutes. The loop stops once the cap is reached,
        // so huge counts cannot overflow the ticks.
        for (var i = 1; i < failures && delay < MaxBackoff.Ticks; i++) delay *= 2;
        return TimeSpan.FromTicks(Math.Min(delay, MaxBackoff.Ticks));
    }

    /// Manual retry bypasses byte-download backoff. Automatic retries are gated inside one
    /// runtime, including the already-cached path after app-hosted verification fails.
    public bool MayDownload(bool manual) => manual || clock() >= downloadRetryAt;

    /// <summary>
    /// Download retries use the same schedule as checks: 30 minutes after the first failure, 60
    /// after the second, capped at 4 hours.
    /// </summary>
    public void DownloadFailed() { DownloadFailures++; downloadRetryAt = clock() + Backoff(DownloadFailures); }
    public void DownloadReset() { DownloadFailures = 0; downloadRetryAt = TimeSpan.MinValue; }
}
