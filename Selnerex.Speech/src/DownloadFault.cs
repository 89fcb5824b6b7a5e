namespace Selnerex.Speech;

/// <summary>
/// One download failure, carrying the stable phrase that may be logged and the kind of
/// failure it belongs to.
/// </summary>
internal sealed class DownloadFault : Exception
{
    /// <summary>
    /// A status of zero or less means none, and LogText then carries the word alone.
    /// </summary>
    public DownloadFault(string word, string kind, int status = 0) : base(word)
    {
        Word = word;
        Kind = kind;
        Status = status;
    }

    public string Word { get; }
    public string Kind { get; }
    public int Status { get; }

    /// <summary>The phrase a log line carries.</summary>
    public string LogText => Status > 0 ? $"{Word} {Status}" : Word;

    /// <summary>
    /// Each of these builds a new instance on every access, so two faults are never the same
    /// object; compare Kind or Word instead of references.
    /// </summary>
    public static DownloadFault Offline => new("offline", "network");
    public static DownloadFault Timeout => new("timeout", "network");
    public static DownloadFault Stall => new("stall", "network");
    public static DownloadFault Connection => new("connection", "network");
    /// <summary>
    /// Only HTTP faults carry a status, so LogText reads, for example, "http 503".
    /// </summary>
    public static DownloadFault Http(int status) => new("http", "http", status);
    public static DownloadFault Size => new("size", "source");
    public static DownloadFault ETag => new("etag", "source");
    public static DownloadFault Range => new("range", "source");
    public static DownloadFault Checksum => new("checksum", "checksum");
    public static DownloadFault Disk => new("disk", "disk");
    /// <summary>
    /// Shares the disk kind with Disk and differs only in its word.
    /// </summary>
    public static DownloadFault Locked => new("disk locked", "disk");
    public static DownloadFault Space => new("space", "space");

    /// <summary>
    /// Classify an error that reached an attempt boundary as one of the known faults,
    /// else a connection failure.
    /// </summary>
    public static DownloadFault Of(Exception error) => error switch
    {
        DownloadFault fault => fault,
        SourceFailure source => source.Fault,
        ModelTransportException transport => transport.Kind switch
        {
            TransportFailure.Offline => Offline,
            TransportFailure.Timeout => Timeout,
            TransportFailure.Http => Http(transport.Status),
            _ => Connection,
        },
        IOException or UnauthorizedAccessException => Disk,
        _ => Connection,
    };
}

/// <summary>
/// The failure from a request to one source, carrying the fault it stands for.
/// </summary>
internal sealed class SourceFailure(DownloadFault fault) : Exception(fault.Word, fault)
{
    public DownloadFault Fault { get; } = fault;
}
