namespace Selnerex.Speech;

/// <summary>
/// What a download runs against: everything that is the machine's rather than the file's.
/// Passed in rather than read from ambient state, so a different transport or disk can be
/// supplied on the same call path.
/// </summary>
internal sealed record DownloadEnvironment(
    IModelTransport Transport,
    ModelDownloadSettings Settings,
    DownloadTimings Timings,
    Func<string, long?> FreeSpace,
    Func<bool> NetworkAvailable,
    Action<ModelProgress> Progress);
