using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace Selnerex.Updates;

/// <summary>
/// The one seam the updater has to a download. It never names a host:
/// it fetches <see cref="UpdateRelease.File"/>.Url and nothing else, and gives
/// the file back only if the bytes and the signature both check out.
///
/// It resumes. A download that died partway carries on where it died
/// rather than starting over.
///
/// <see cref="DownloadAsync"/> hands back the verified path and throws otherwise.
/// </summary>
public sealed class UpdateDownloader
{
    private readonly HttpClient _http;
    private readonly string _folder;
    private readonly Action<string>? _log;

    public UpdateDownloader(HttpClient http, string folder, Action<string>? log = null)
    {
        _http = http;
        _folder = folder;
        _log = log;

        // Sixty seconds unless set through init. The timer restarts before every read, so a slow
        // but steady download never trips it.
        StallTimeout = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// How long one read may take before the download counts as stalled.
    /// The bound is on the idling between reads, and a weak link may go
    /// quiet for a while without being dead.
    /// </summary>
    public TimeSpan StallTimeout { get; init; }

    public string Folder => _folder;

    /// <summary>
    /// Where a release lands: its own file name, in its own folder.
    /// </summary>
    public string PathFor(UpdateRelease r) => Path.Combine(_folder, r.FileName);

    /// <summary>
    /// The partial sits next to the final file, so Prune can keep both by name.
    /// </summary>
    public string PartialFor(UpdateRelease r) => PathFor(r) + ".partial";

    /// <summary>
    /// The path of a copy on disk that is bit-for-bit the bundle that was
    /// signed, or null when there is none. A copy that no longer checks out
    /// is removed.
    /// </summary>
    public async Task<string?> VerifiedAsync(UpdateRelease r, ECDsa key)
    {
        var path = PathFor(r);

        if (!File.Exists(path))
            return null;

        // Hashing a large file runs off the caller's thread.
        var problem = await Task.Run(() => UpdateVerify.Problem(path, r, key));

        if (problem is null)
            return path;

        _log?.Invoke($"Updates: the downloaded file no longer matches ({problem}), removed");
        // A failed delete is swallowed, so null can come back while the file is still on disk.
        TryDelete(path);

        return null;
    }

    /// <summary>
    /// How many bytes of a partial download are on disk for this release.
    /// Zero when there is nothing to resume.
    /// </summary>
    public long BytesOnDisk(UpdateRelease r)
    {
        try
        {
            var info = new FileInfo(PartialFor(r));

            // A partial longer than the release cannot be resumed, so it counts as nothing on
            // disk.
            return info.Exists && info.Length <= r.File.Size ? info.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Downloads the release and hands back the path of the verified file.
    /// <paramref name="progress"/> is the number of bytes on disk.
    /// </summary>
    public async Task<string> DownloadAsync(
        UpdateRelease r,
        ECDsa key,
        CancellationToken ct,
        Action<long>? progress = null)
    {
        // Refuse before a byte of it is read.
        if (!UpdateSignature.Verify(key, r))
            throw new UpdateDownloadException("signature");

        // A verified copy already on disk is used as it is.
        var already = await VerifiedAsync(r, key);
        if (already is not null)
            return already;

        Directory.CreateDirectory(_folder);

        var partial = PartialFor(r);
        // Timed from here, so the logged duration includes verification and any second attempt.
        var watch = Stopwatch.StartNew();

        // At most one retry, and only after a resumed download failed to
        // check out.
        for (var attempt = 0;; attempt++)
        {
            // A partial longer than the release cannot be a prefix of it, so it is dropped and the
            // download starts from zero.
            var have = File.Exists(partial) ? new FileInfo(partial).Length : 0;

            if (have > r.File.Size)
            {
                TryDelete(partial);
                have = 0;
            }

            // Only a download that began from bytes already on disk can earn the one retry below.
            var resumed = have > 0;

            progress?.Invoke(have);

            // A partial that is already full length skips the network and goes straight to
            // verification.
            if (have < r.File.Size)
                have = await FetchAsync(r, partial, have, ct, progress);

            var problem = await Task.Run(() => UpdateVerify.Problem(partial, r, key), ct);

            if (problem is null)
            {
                var dest = PathFor(r);

                // overwrite covers a final file that VerifiedAsync could not delete.
                File.Move(partial, dest, overwrite: true);

                _log?.Invoke($"Updates: {r.Version} ({r.Build}) downloaded, " +
                             $"{Mb(r.File.Size)} in {watch.Elapsed.TotalSeconds:0.0} s");

                return dest;
            }

            TryDelete(partial);

            // A fresh download that fails is final, and so is the second attempt, so the loop runs
            // at most twice.
            if (!resumed || attempt > 0)
                throw new UpdateDownloadException(problem);

            // A resumed file that will not check out is taken again whole.
            _log?.Invoke($"Updates: the resumed file did not verify ({problem}), downloading again");
        }
    }

    /// <summary>
    /// Continues a download at <paramref name="have"/>, writing behind it.
    ///
    /// 206 only when the server says Content-Range starts exactly there.
    ///
    /// A missing or mismatched Content-Range is not waved through as a
    /// resume, and a 200 is not allowed to append to what is already there:
    /// the whole file is then written from the start. A range the server
    /// cannot satisfy drops the partial and starts over.
    /// </summary>
    private async Task<long> FetchAsync(
        UpdateRelease r,
        string partial,
        long have,
        CancellationToken ct,
        Action<long>? progress)
    {
        // At most two requests. A 416 on a resume clears the partial and asks again from zero. The
        // second request has no Range, so a 416 then ends as an http error.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, r.File.Url);

            // Ask for the bytes as-is. What is checked is their SHA-256, so
            // anything that changes their encoding on the way down, a
            // compressing proxy among them, only makes the download fail.
            req.Headers.AcceptEncoding.Clear();
            req.Headers.AcceptEncoding.Add(new("identity"));

            if (have > 0)
                req.Headers.Range = new(have, null);

            HttpResponseMessage resp;

            try
            {
                // ResponseHeadersRead streams the body rather than buffering it. That is what lets
                // the stall timer below watch each read.
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (HttpRequestException ex)
            {
                // Carries the reason, not the message.
                throw new UpdateDownloadException("network " + ex.HttpRequestError.ToString().ToLowerInvariant());
            }

            using (resp)
            {
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
                {
                    // The partial cannot be continued; start over.
                    TryDelete(partial);
                    have = 0;

                    continue;
                }

                bool append;

                if (have > 0 && resp.StatusCode == HttpStatusCode.PartialContent)
                {
                    var cr = resp.Content.Headers.ContentRange;

                    // Start in the place the partial says it is, and of a
                    // file the size the manifest says it should be. A
                    // server that answers 206 to something else is not
                    // one whose bytes get appended.
                    if (cr is null || !cr.HasRange || cr.From != have ||
                        cr.HasLength && cr.Length != r.File.Size)
                    {
                        throw new UpdateDownloadException("range");
                    }

                    append = true;

                    _log?.Invoke("Updates: download resumed at " + Mb(have));
                }
                else if (resp.StatusCode == HttpStatusCode.OK)
                {
                    append = false;
                }
                else
                {
                    throw new UpdateDownloadException("http " + (int)resp.StatusCode);
                }

                // A 200 carries the whole file even when a range was asked for. What is on disk is
                // overwritten and progress drops back to zero.
                if (!append)
                {
                    have = 0;
                    progress?.Invoke(0);
                }

                // Holds only where the body has a length. The remainder on
                // disk is the check, and it runs either way.
                var left = r.File.Size - have;

                // For a 10,000,000-byte release with 4,000,000 on disk, a resumed body must be
                // 6,000,000 bytes long. After a 200 it must be all 10,000,000.
                if (resp.Content.Headers.ContentLength is { } cl && cl != left)
                    throw new UpdateDownloadException("size");

                await using var body = await resp.Content.ReadAsStreamAsync(ct);

                // New content truncates. Anything not truncated would be
                // bytes of a different download standing behind the ones
                // that just arrived.
                await using (var file = new FileStream(
                    partial,
                    append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 64 * 1024,
                    FileOptions.Asynchronous))
                {
                    var buffer = new byte[64 * 1024];

                    // Linked, so a cancel from the caller still ends the read. The cancel is
                    // reported as a stall only when the caller's token is untouched.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);

                    // Starts at have, which is zero unless appending.
                    var total = have;

                    while (true)
                    {
                        // Restarted before each read, so the bound is per read and not for the
                        // whole download.
                        stall.CancelAfter(StallTimeout);

                        int read;

                        try
                        {
                            read = await body.ReadAsync(buffer.AsMemory(), stall.Token);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            throw new UpdateDownloadException("stalled");
                        }
                        catch (IOException)
                        {
                            throw new UpdateDownloadException("network read");
                        }
                        catch (HttpRequestException)
                        {
                            throw new UpdateDownloadException("network read");
                        }

                        if (read is 0)
                            break;

                        // A body longer than the release is refused before the extra bytes reach
                        // disk.
                        if (total + read > r.File.Size)
                            throw new UpdateDownloadException("size");

                        // The write takes only the caller's token, so the stall bound covers reads
                        // alone.
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);

                        total += read;

                        progress?.Invoke(total);
                    }

                    // Flushed before the length is returned, since verification reopens the file
                    // right after.
                    await file.FlushAsync(ct);

                    return total;
                }
            }
        }

        throw new UpdateDownloadException("range");
    }

    /// <summary>
    /// Drops every downloaded file but the one being kept, and any partial
    /// of it. Otherwise the folder would only ever grow by a release at a
    /// time.
    /// </summary>
    public void Prune(UpdateRelease? keep)
    {
        if (!Directory.Exists(_folder))
            return;

        // state.json is kept in every case.
        var keepers = keep is null
            ? new[] { "state.json" }
            : new[] { keep.FileName, keep.FileName + ".partial", "state.json" };

        // Top-level files only. Subfolders are left alone, and a file that cannot be deleted is
        // skipped.
        foreach (var f in Directory.GetFiles(_folder))
        {
            if (Array.IndexOf(keepers, Path.GetFileName(f)) < 0)
                TryDelete(f);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Binary megabytes with a fixed decimal point, whatever the culture. 5,242,880 bytes gives
    /// "5.0 MB".
    /// </summary>
    public static string Mb(long bytes) => (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}
