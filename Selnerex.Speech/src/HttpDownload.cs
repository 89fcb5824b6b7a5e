using System.Globalization;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Selnerex.Speech;

/// <summary>
///     One parsed <c>Content-Range</c>. It doubles as the authority of a response body: the
///     engine writes it at exactly its own offsets and accepts exactly the length it promises,
///     so no server can be refuted by itself and no lying length reaches the disk.
/// </summary>
internal sealed partial record ContentRange(long First, long Last, long? Total)
{
    public static ContentRange? Parse(string? header)
    {
        if (header is null) return null;

        var match = Pattern().Match(header.Trim());

        if (!match.Success) return null;
        // NumberStyles.None admits digits only. A digit run too long for a long fails here, so the
        // header is refused instead of throwing.
        if (!long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var first)) return null;
        if (!long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var last)) return null;
        // An inverted range such as "bytes 10-5/20" is refused, not swapped.
        if (last < first) return null;

        // "*" means the total is unknown; it is kept as null, never as zero.
        if (match.Groups[3].Value == "*") return new ContentRange(first, last, null);

        return long.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var total)
            ? new ContentRange(first, last, total)
            : null;
    }

    /// <summary>
    /// The pattern is anchored at both ends and needs the "bytes" unit followed by one space, so
    /// other units and padded forms do not match.
    /// </summary>
    [GeneratedRegex(@"^bytes (\d+)-(\d+)/(\d+|\*)$")]
    private static partial Regex Pattern();
}

/// <summary>
///     One response from the rails.
/// </summary>
/// <remarks>
///     <para>
///         The body is a stream, not a <c>byte[]</c>: nothing is allocated proportional to the
///         chunk, and the engine decides what to do after the headers — including whether to
///         take this body at all. Dispose while a body is being consumed is the cancellation
///         path; it unblocks the read as surely as the token does.
///     </para>
/// </remarks>
internal sealed class RangeResponse : IDisposable
{
    private readonly IDisposable owner;

    public RangeResponse(int status, ContentRange? contentRange, int? retryAfter, Stream body, IDisposable owner)
    {
        this.owner = owner;
        Status = status;
        ContentRange = contentRange;
        RetryAfter = retryAfter;
        Body = body;
    }

    public int Status { get; }

    /// <summary>Present on a 206; its total and last agree with the request or the body is refused.</summary>
    public ContentRange? ContentRange { get; }

    /// <summary>Remaining seconds on a 429.</summary>
    public int? RetryAfter { get; }

    public Stream Body { get; }

    public void Dispose()
    {
        // The body is disposed first, then the response and request that own it.
        Body.Dispose();
        owner?.Dispose();
    }

    /// <summary>
    ///     <c>RateLimit</c> is now an Item, its countdown inside it, so the wrapper comes off
    ///     before the number is read; the decimal shape that follows is left out for the same
    ///     reason.
    /// </summary>
    public static int? RetryAfterOf(string? rateLimit, string? retryAfter)
    {
        if (rateLimit is not null)
        {
            // "t=" must start the string or follow ';', ',' or whitespace, so a key that merely
            // ends in t, such as "reset=", does not match. Seven digits keep int.Parse clear of
            // overflow. For example, "default;r=0;t=30" gives 30, and this wins over Retry-After.
            var match = Regex.Match(rateLimit, @"(?:^|[;,\s])t=(\d{1,7})");

            if (match.Success) return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        var seconds = retryAfter?.Trim();

        // Only the delta-seconds form gets through. An HTTP-date, a sign or non-ASCII digits give
        // null, and the seven-digit cap again keeps int.Parse from overflowing.
        return string.IsNullOrEmpty(seconds) || seconds.Length > 7 || !seconds.All(char.IsAsciiDigit)
            ? null
            : int.Parse(seconds, CultureInfo.InvariantCulture);
    }
}

/// <summary>A failure the caller can act on, carrying what the verdicts need.</summary>
internal sealed class ModelTransportException(TransportFailure kind, int status, int? retryAfter)
    : Exception(status > 0 ? $"{kind} {status}" : kind.ToString())
{
    public TransportFailure Kind { get; } = kind;
    public int Status { get; } = status;
    public int? RetryAfter { get; } = retryAfter;
}

/// <summary>
///     The real transport: <c>HttpClient</c> over <c>SocketsHttpHandler</c>, with no retries and
///     no redirects left to library behaviour.
/// </summary>
/// <remarks>
///     <para>
///         Resolution does not follow hops by itself: one capability is priced in every
///         redirect, and a library that sends the token to the CDN when the policy had budgeted
///         for the load balancer has already gone too far before anyone reads the list of
///         places it went. Every hop is a request of its own, validated by the caller before it
///         is given a token. The 10-hop limit survives inside <see cref="ResolveAsync"/>.
///     </para>
///     <para>Headers are resolution's alone: <c>Range</c> is set per request and nothing commits.</para>
/// </remarks>
internal sealed class HttpModelTransport : IModelTransport, IDisposable
{
    public static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(20);

    private const int MaxRedirects = 10;

    private readonly HttpClient resolver;
    private readonly HttpClient fetcher;

    /// <summary>
    ///     <paramref name="handler" />, when given, carries both policies by itself (the
    ///     redirect chain needs each hop priced and the fetch never follows one) and its
    ///     lifetime stays with the caller exactly as before. A test's canned responses need no
    ///     sockets at all.
    /// </summary>
    public HttpModelTransport(HttpMessageHandler? handler = null)
    {
        if (handler is null)
        {
            // Redirects are off, so every hop comes back to ResolveAsync. Decompression is off and
            // paired with "Accept-Encoding: identity", so Range and Content-Range offsets refer to
            // the bytes as stored.
            resolver = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None,
            });
            fetcher = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None,
                MaxConnectionsPerServer = MaxRedirects,
            });
        }
        else
        {
            // With disposeHandler false, the given handler stays the caller's to dispose. Both
            // clients send through that same instance.
            resolver = new HttpClient(handler, false);
            fetcher = new HttpClient(handler, false);
        }

        foreach (var client in new[] { resolver, fetcher })
        {
            // The default 100-second client timeout would cut off long bodies. Resolution uses its
            // own linked 20-second token, and fetches rely on the caller's token.
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Selnerex", "1.0"));
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        }
    }

    public void Dispose()
    {
        resolver.Dispose();
        fetcher.Dispose();
    }

    /// <summary>
    ///     Follows the hub's redirect chain by hand, each hop validated before it is given the
    ///     token, and stops at the answer that carries the body's own name (the CDN's
    ///     <c>x-linked-size</c>/<c>etag</c>) or a plain 200.
    /// </summary>
    public async Task<ModelResolved> ResolveAsync(Uri url, CancellationToken cancellation)
    {
        // One deadline covers the whole redirect chain, not each hop.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

        timeout.CancelAfter(ResolveTimeout);

        var current = url;
        // hop runs from 0 through MaxRedirects, so at most 11 HEAD requests are sent. Running out
        // ends as a Connection failure.
        for (var hop = 0; hop <= MaxRedirects; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, current);
            HttpResponseMessage head;

            // The filter lets a cancellation the caller asked for propagate unchanged. The
            // 20-second timer firing, or any other error, goes through Map.
            try
            {
                head = await resolver.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException || !cancellation.IsCancellationRequested)
            {
                throw Map(error);
            }

            using (head)
            {
                var status = (int)head.StatusCode;
                if (status is >= 300 and < 400)
                {
                    // A 3xx without Location cannot be followed and counts as a connection
                    // failure.
                    var location = head.Headers.Location
                                   ?? throw new ModelTransportException(TransportFailure.Connection, 0, null);
                    // A relative Location resolves against the hop that sent it, not against the
                    // first URL.
                    var target = location.IsAbsoluteUri ? location : new Uri(current, location);
                    var linkedSize = Header(head, "x-linked-size");

                    // A redirect that carries x-linked-size ends the chain there, and its target
                    // is returned without a request to it. If the header is absent, TryParse fails
                    // and the loop follows on.
                    if (long.TryParse(linkedSize, CultureInfo.InvariantCulture, out var size))
                        return new ModelResolved(target, size, Header(head, "x-linked-etag"),
                            ModelResolved.ExpiresInOf(target));

                    current = target;
                    continue;
                }

                // A zero or missing Content-Length gives an unknown (null) size rather than 0.
                if (status == 200)
                    return new ModelResolved(current, head.Content.Headers.ContentLength is > 0 ? head.Content.Headers.ContentLength : null,
                        head.Headers.ETag?.ToString() ?? Header(head, "ETag"),
                        ModelResolved.ExpiresInOf(current));

                // Any other status, 1xx and 4xx/5xx alike, carries the status and any rate-limit
                // wait.
                throw new ModelTransportException(TransportFailure.Http, status, RetryAfter(head));
            }
        }

        throw new ModelTransportException(TransportFailure.Connection, 0, null);
    }

    /// <summary>
    ///     Sends one range and hands back its body as a stream. No request ever follows a
    ///     redirect: the token would cross the exact authority boundary a failover exists for,
    ///     and that request would be priced by the policy while bypassing every gate on the way.
    /// </summary>
    public async Task<RangeResponse> FetchAsync(Uri url, long start, long end, int connection,
        CancellationToken cancellation)
    {
        // The Range header is inclusive while end is exclusive: start 0, end 1024 sends
        // "bytes=0-1023". On success, the request is disposed by the returned RangeResponse
        // through Owner.
        var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Headers = { Range = new RangeHeaderValue(start, end - 1) },
        };

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is never buffered.
            // The status is not checked here; the caller judges it.
            response = await fetcher.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellation.IsCancellationRequested)
        {
            request.Dispose();
            throw Map(error);
        }

        try
        {
            // The typed header is preferred, and the raw "Content-Range" value is read only when
            // the typed one is absent.
            var contentRange = response.Content.Headers.ContentRange is { } range
                ? ContentRange.Parse(range.ToString())
                : ContentRange.Parse(Header(response, "Content-Range"));

            var body = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);

            return new RangeResponse((int)response.StatusCode, contentRange, RetryAfter(response), body, new Owner(response, request));
        }
        catch
        {
            // Until a RangeResponse holds them, nothing else disposes the response and request.
            response.Dispose();
            request.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Response headers are searched before content headers, and only the first value is used.
    /// </summary>
    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault()
        : response.Content.Headers.TryGetValues(name, out var content) ? content.FirstOrDefault()
        : null;

    /// <summary>
    /// A Retry-After delta is truncated to whole seconds. The date form has no Delta, so the raw
    /// header is passed on, and RetryAfterOf turns it into null.
    /// </summary>
    private static int? RetryAfter(HttpResponseMessage response) => RangeResponse.RetryAfterOf(
        Header(response, "RateLimit"),
        response.Headers.RetryAfter?.Delta is { } delta
            ? ((int)delta.TotalSeconds).ToString(CultureInfo.InvariantCulture)
            : Header(response, "Retry-After"));

    /// <summary>What any exception means to a caller that only knows dialogs and codes.</summary>
    internal static ModelTransportException Map(Exception error)
    {
        if (error is ModelTransportException wrapped) return wrapped;

        // The offline check comes before the exception type, so a timeout while no network is
        // available reports Offline.
        if (!NetworkAvailable()) return new ModelTransportException(TransportFailure.Offline, 0, null);

        return error is OperationCanceledException or TimeoutException
            ? new ModelTransportException(TransportFailure.Timeout, 0, null)
            : new ModelTransportException(TransportFailure.Connection, 0, null);
    }

    internal static bool NetworkAvailable()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        catch (NetworkInformationException)
        {
            // If availability cannot be queried, the network is assumed present, so the error maps
            // to Timeout or Connection instead.
            return true;
        }
    }

    private sealed class Owner(HttpResponseMessage response, HttpRequestMessage request) : IDisposable
    {
        public void Dispose()
        {
            response.Dispose();
            request.Dispose();
        }
    }
}
