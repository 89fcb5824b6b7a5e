namespace Selnerex.Updates;

/// <summary>Converts the download's raw byte counts into the 0-1 a progress bar reads, and
/// passes on only whole-percent changes, at most one per <see cref="MinInterval"/>.</summary>
public sealed class UpdateProgressGate
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(250);

    long total;
    Func<TimeSpan> clock;
    int lastPercent;
    TimeSpan lastSent;

    public UpdateProgressGate(long total, Func<TimeSpan> clock)
    {
        this.total = total;
        this.clock = clock;
        // -1 means nothing has been sent yet, so the first change passes without waiting for the
        // interval.
        lastPercent = -1;
    }

    /// <summary>
    /// Truncates, clamps to 0-100, and gives 0 when total is zero or negative: 999 of 1000 bytes is
    /// 99.
    /// </summary>
    public static int Percent(long bytes, long total) =>
        total > 0 ? (int)Math.Clamp(Math.Max(0, bytes) * 100L / total, 0, 100) : 0;

    public static double Fraction(long bytes, long total) => Percent(bytes, total) / 100.0;

    /// <summary>Records the starting value and time, and returns the starting value.</summary>
    public double Begin(long bytes)
    {
        lastPercent = Percent(bytes, total);
        lastSent = clock();
        return lastPercent / 100.0;
    }

    /// <summary>The next whole-percent change, no sooner than <see cref="MinInterval"/> after
    /// the last one; or null if this byte count is not worth reporting.</summary>
    public double? Report(long bytes)
    {
        var percent = Percent(bytes, total);
        // An unchanged percent is dropped without reading the clock.
        if (percent == lastPercent) return null;
        var now = clock();
        // A change that comes too soon is dropped, not queued. lastPercent stays as it was, so a
        // later call reports it.
        if (lastPercent >= 0 && now - lastSent < MinInterval) return null;
        lastPercent = percent;
        lastSent = now;
        return percent / 100.0;
    }
}
