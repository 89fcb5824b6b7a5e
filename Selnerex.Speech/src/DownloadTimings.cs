namespace Selnerex.Speech;

/// <summary>
/// Every time and size the downloader works from, kept in one place.
/// </summary>
internal sealed record DownloadTimings
{
    /// <summary>
    /// 64 MB: a file at or below this size is fetched over one connection.
    /// </summary>
    public long ParallelAbove { get; init; } = 64 * 1024 * 1024;

    /// <summary>
    /// The size of one piece of work handed to a connection in a split download.
    /// </summary>
    public long PieceBytes { get; init; } = 16 * 1024 * 1024;

    /// <summary>
    /// How much may be written before the files and progress are brought up to date.
    /// </summary>
    public long FlushEvery { get; init; } = 16 * 1024 * 1024;

    /// <summary>The bytes asked of a source per read.</summary>
    public int ReadBytes { get; init; } = 1024 * 1024;

    /// <summary>
    /// How long a transfer may receive nothing before it counts as stalled.
    /// </summary>
    public double StallSeconds { get; init; } = 20;

    /// <summary>
    /// How long a request to a mirror may wait for its first byte before it is abandoned.
    /// </summary>
    public double MirrorFirstByteSeconds { get; init; } = 10;

    /// <summary>
    /// How many failures a source may have before it is abandoned.
    /// </summary>
    public int StrikesPerSource { get; init; } = 2;

    /// <summary>
    /// How long, in seconds, a resolved source may be reused.
    /// </summary>
    public double ReuseResolvedFor { get; init; } = 3000;

    /// <summary>
    /// The ceiling, in seconds, on a wait a source asks for when it rate-limits.
    /// </summary>
    public double RateLimitCap { get; init; } = 300;

    /// <summary>
    /// The free-space headroom required above what a download still has to write.
    /// </summary>
    public long SpaceMargin { get; init; } = 512 * 1024 * 1024;

    /// <summary>
    /// The waits, in seconds, after the first, second, third and fourth failure in a row.
    /// </summary>
    public double[] Backoff { get; init; } = { 2, 5, 15, 60 };

    /// <summary>The wait, in seconds, once the failures outnumber <see cref="Backoff"/>.</summary>
    public double BackoffAfter { get; init; } = 300;

    /// <summary>How often, in seconds, progress is reported.</summary>
    public double ProgressEvery { get; init; } = 0.25;

    /// <summary>How long to wait after the given number of failures in a row.</summary>
    public double BackoffAfterFailures(int failures) =>
        failures >= 1 && failures <= Backoff.Length ? Backoff[failures - 1] : BackoffAfter;

    /// <summary>A wait a source asked for, held between zero and <see cref="RateLimitCap"/>.</summary>
    public double ClampWait(double seconds) => Math.Clamp(seconds, 0, RateLimitCap);
}
