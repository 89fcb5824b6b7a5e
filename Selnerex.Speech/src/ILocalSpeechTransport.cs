namespace Selnerex.Speech;

/// <summary>
/// What local-speech preparation needs from the network, narrowed to
/// the few queries it actually makes (SPEC-LOCAL-SPEECH.md §9.5). The real
/// HTTP client is the only implementation; the boundary exists so the
/// failure decisions can be exercised without one.
/// </summary>
internal interface IModelTransport
{
    Task<ModelResolved> ResolveAsync(Uri url, CancellationToken cancellation);
    Task<RangeResponse> FetchAsync(
        Uri url, long start, long end, int connection, CancellationToken cancellation);
}

/// <summary>The error vocabulary of payload progress (SPEC-LOCAL-SPEECH.md §9.2);
/// empty when the source is downloading or ready, never a user message, and
/// consumers render it through their own language tables.</summary>
public static class ModelProgressError
{
    /// <summary>
    /// Consumers look these values up in their own language tables, so renaming one breaks that
    /// lookup.
    /// </summary>
    public const string Network = "network";
    public const string Http = "http";
    public const string Disk = "disk";
    public const string Checksum = "checksum";
    public const string Source = "source";
    public const string Space = "space";
}

/// <summary>Where one source stands, the wire's own words.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(ModelProgressStateConverter))]
public enum ModelProgressState { Downloading, Verifying, Waiting, Paused, Failed, Ready, Connecting }

/// <summary>An operation's failure, classified by the one decision that matters:
/// whether the model is likely already on disk (SPEC-LOCAL-SPEECH.md §10.1).</summary>
internal enum TransportFailure { Offline, Timeout, Connection, Http }
