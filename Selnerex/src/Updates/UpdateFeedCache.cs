namespace Selnerex.Updates;

/// A stored feed body plus the validators that authenticate it. A 304 means the
/// server vouches for `Feed` bytes — so those exact bytes must be present. A cache that cannot
/// re-verify degrades to an honest check, never to serving unchecked content.
/// Wire contract: the macOS `UpdateFeedCache` and
/// `worker/cloud/src/update.js`. Pure state + pure decisions; the host owns transport and disk.
public sealed record UpdateFeedCache(string? ETag, string? LastModified, string Feed)
{
    public const string FileName = "state.json";
    private const int MaxValidator = 200;
    private const int MaxFeedBytes = 65_536;
    private const long CacheFileBytes = 458_752;

    public void Apply(HttpRequestMessage request)  // conditional revalidation
    {
        // The stored tag is sent verbatim, including its quotes or weak prefix, because header
        // validation is skipped.
        if (ETag is { } tag) request.Headers.TryAddWithoutValidation("If-None-Match", tag);
        // A stamp that fails to parse is simply not sent. The ETag alone still makes the request
        // conditional.
        if (LastModified is { } stamp && DateTimeOffset.TryParseExact(stamp,
                "r", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var since))
            request.Headers.IfModifiedSince = since;  // the "r" round trip is exact (RFC 1123)
    }

    public static UpdateFeedCache? From(HttpResponseMessage response, string feed)
    {
        // ToString keeps the quotes and any W/ prefix. Clean drops empty values, values over 200
        // chars, or values with anything outside printable ASCII.
        var tag = Clean(response.Headers.ETag?.ToString());
        // The stamp is stored as RFC 1123 UTC so that Apply's "r" parse reads back the same
        // instant.
        var stamp = response.Content.Headers.LastModified is { } date
            ? date.ToUniversalTime().ToString("r", System.Globalization.CultureInfo.InvariantCulture)
            : null;
        // Null means no validator, so there is nothing worth caching for revalidation.
        return tag is not null || stamp is not null ? new UpdateFeedCache(tag, stamp, feed) : null;
    }

    public static UpdateFeedCache? Load(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading. 458,752 is 7 × 65,536, which leaves room for
            // JSON escaping around a feed of up to 64 KiB.
            if (!info.Exists || info.Length > CacheFileBytes) return null;
            if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) is not System.Text.Json.Nodes.JsonObject node
                || node["format"]?.GetValue<int>() != 1) return null;
            var feed = node["feed"]?.GetValue<string>();
            if (feed is null || System.Text.Encoding.UTF8.GetByteCount(feed) > MaxFeedBytes) return null;
            var tag = node["etag"]?.GetValue<string>();
            var stamp = node["lastModified"]?.GetValue<string>();
            // A stored validator that Clean would alter rejects the whole file, so altered header
            // values are never sent.
            if (tag is not null && Clean(tag) != tag || stamp is not null && Clean(stamp) != stamp) return null;
            if (tag is null && stamp is null) return null;  // no validator to revalidate with
            return new UpdateFeedCache(tag, stamp, feed);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Save does not re-check limits. A failed write is dropped, and the next run falls back to a
    /// full fetch.
    /// </summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var entry = new System.Text.Json.Nodes.JsonObject
            {
                ["format"] = 1, ["etag"] = ETag, ["lastModified"] = LastModified, ["feed"] = Feed,
            };
            var temp = path + ".tmp";
            File.WriteAllText(temp, entry.ToJsonString());
            File.Move(temp, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deleting a file that does not exist does not throw, so Forget is safe to call when nothing
    /// was cached.
    /// </summary>
    public static void Forget(string path) { try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }

    private static string? Clean(string? value) => value is { Length: > 0 and <= MaxValidator } && value.All(c => c is >= (char)32 and <= (char)126) ? value : null;
}
