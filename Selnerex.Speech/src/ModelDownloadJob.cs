/*
 * Downloads the files of one catalog entry into partial files next to their final names, fetching
 * only the byte ranges still missing, checking each file against its SHA-256 and renaming it into
 * place once it matches. RunAsync takes files one at a time from NextFile. FetchFileAsync allows
 * one full re-download after a checksum mismatch. FetchFromSourcesAsync walks the sources in
 * order, and each source try splits the remaining gaps into pieces that parallel workers stream
 * through PieceAsync and StreamAsync into a FileRun, while HashAsync hashes the contiguous prefix
 * as it grows. State shared across threads sits under gate and feeds Emit's rate-limited progress
 * events. Retryable failures lead to a backoff wait that RetryNow or a returning network can cut
 * short, and cancellation anywhere ends in a Paused event and an OperationCanceledException.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Selnerex.Speech;

// One launch's download of one catalog entry's files, from the hub or its mirrors, resumable
// across runs and checked against each file's checksum.
internal sealed class ModelDownloadJob
{
    private readonly ModelDownloadSpec spec;
    private readonly DownloadEnvironment env;
    private readonly object gate = new();
    /// <summary>
    /// Files to fetch, kept in catalog order by Want; NextFile picks the first one whose name is
    /// not in done.
    /// </summary>
    private readonly List<ModelFile> wanted = [];
    /// <summary>
    /// Stamp of each published file by name; on success every entry is copied into the result,
    /// including files finished in an earlier run of this job.
    /// </summary>
    private readonly Dictionary<string, ModelMarker.Stamp> stamps = [];
    /// <summary>
    /// Names finished by this job. Want removes a name again, so a file that is wanted again is
    /// fetched again.
    /// </summary>
    private readonly HashSet<string> done = [];
    /// <summary>
    /// Bytes per file name not yet on disk. Emit sums it for the files not yet done to report how
    /// much is loaded.
    /// </summary>
    private readonly Dictionary<string, long> missing = [];
    // Per file: the sources that failed it in this launch and are not tried again for it.
    private readonly Dictionary<string, HashSet<int>> skipped = [];
    private readonly Stopwatch clock;
    /// <summary>
    /// Consecutive failed passes of RunAsync's loop; WaitForRetryAsync turns the count into a
    /// backoff delay.
    /// </summary>
    private int failures;
    /// <summary>
    /// Set by RetryNow from another thread and polled by WaitForRetryAsync's loop, so it is
    /// volatile rather than guarded by gate.
    /// </summary>
    private volatile bool wake;

    // The last progress event, and what the rate and the estimate are computed from.
    private (double At, ModelProgressState State, string? Fault)? lastEmit;
    /// <summary>
    /// Now at the first transfer of this run; Emit withholds the estimate until three seconds after
    /// it.
    /// </summary>
    private double? transferStart;
    /// <summary>
    /// Bytes written since RunAsync last started. It drives the rate and tells RunAsync whether a
    /// failed pass still made progress.
    /// </summary>
    private long fetchedInRun;
    /// <summary>
    /// Time and fetchedInRun at the last rate update; the next update measures the rate over the
    /// interval since then.
    /// </summary>
    private (double At, long Fetched)? rateSample;
    /// <summary>
    /// Smoothed transfer rate in bytes per second, or null until a first interval has been
    /// measured.
    /// </summary>
    private double? rate;

    public ModelDownloadJob(ModelDownloadSpec spec, string directory, DownloadEnvironment env)
    {
        this.spec = spec;
        Directory = directory;
        this.env = env;
        // Every time in the job, such as NotBefore, ResolvedAt and the progress timestamps, is
        // seconds on this one clock, counted from construction.
        clock = Stopwatch.StartNew();
    }

    private DownloadTimings Timings => env.Timings;

    public ModelDownloadSpec Spec => spec;

    public string Directory { get; }

    private double Now => clock.Elapsed.TotalSeconds;

    // The state the most recent progress event reported. Every state change is forced through
    // Emit, and the rate limit only ever drops repeats, so this is the run's.
    public ModelProgressState? State
    {
        get
        {
            lock (gate)
            {
                // Null until the first event has been emitted.
                return lastEmit?.State;
            }
        }
    }

    // The files this job is for. Adding files is how a second model's load reaches a job that
    // started for another entry's manifest. The order is the catalog's, not the manifest's.
    public void Want(IEnumerable<ModelFile> files)
    {
        lock (gate)
        {
            foreach (var file in files)
            {
                // Forgetting done and the stamp makes the next RunAsync fetch and verify this file
                // again, even if it was finished before.
                done.Remove(file.Name);
                stamps.Remove(file.Name);
                if (!wanted.Contains(file))
                {
                    wanted.Add(file);
                }
                // A partial already on disk counts toward progress. For example, a 100 MB file
                // with a 40 MB partial starts with 60 MB missing; with no valid partial, the whole
                // size is missing.
                var have = ModelPartial.Read(file.Name, file.Sha256, file.Bytes, Directory)?.Total ?? 0;
                missing[file.Name] = file.Bytes - have;
            }
            // A file absent from spec.Files gets int.MaxValue from IndexOf and sorts after every
            // catalog file.
            wanted.Sort((a, b) => IndexOf(a).CompareTo(IndexOf(b)));
        }
    }

    /// <summary>
    /// Position of the file in spec.Files by ==, or int.MaxValue when it is not there. Used for
    /// sorting and for the one-based index in log lines.
    /// </summary>
    private int IndexOf(ModelFile file)
    {
        for (var i = 0; i < this.spec.Files.Count; i++)
        {
            if (this.spec.Files[i] == file)
            {
                return i;
            }
        }
        return int.MaxValue;
    }

    // A load that just found the network is not a coincidence of timing: it is the one event that
    // means trying again can now succeed. Waiting out an hour behind Wi-Fi that came back two
    // minutes ago is what a second launch would never do, so it is not made to.
    public void RetryNow(string reason)
    {
        // Outside a backoff wait there is nothing to cut short, so the call is ignored.
        if (State != ModelProgressState.Waiting)
        {
            return;
        }
        // WaitForRetryAsync clears wake when a wait starts and when it ends, so this logs at most
        // once per wait.
        if (!wake)
        {
            SpeechLog.Write($"LocalSpeech: {spec.Model} download retries now ({reason})");
        }
        wake = true;
    }

    public async Task<ModelDownloadResult> RunAsync(CancellationToken cancellation)
    {
        // The counters describe this call only, so the rate, the estimate and the failure count
        // start fresh on every run.
        lock (gate)
        {
            this.failures = 0;
            transferStart = null;
            fetchedInRun = 0;
            rateSample = null;
            rate = null;
        }
        var result = new ModelDownloadResult();
        // One stage per file. A file that fails its check is downloaded once more in full; only a
        // failure of the retry is the user's problem.
        var retriedChecksum = new HashSet<string>();

        while (true)
        {
            if (cancellation.IsCancellationRequested)
            {
                return Paused(cancellation);
            }

            long before;
            lock (gate)
            {
                // Snapshot used after a failure to tell whether this pass fetched any bytes.
                before = fetchedInRun;
            }
            try
            {
                ModelFile? file;
                // NextFile is asked again after each file, so files added by Want while the loop
                // runs are picked up in the same run.
                while ((file = NextFile()) is not null)
                {
                    var outcome = await FetchFileAsync(file, retriedChecksum, cancellation)
                        .ConfigureAwait(false);
                    lock (gate)
                    {
                        stamps[file.Name] = outcome.Stamp;
                        done.Add(file.Name);
                        missing[file.Name] = 0;
                    }
                    result.NetworkMs += outcome.NetworkMs;
                    result.VerifyMs += outcome.VerifyMs;
                }

                // A pass that got through every file clears the failure count for the next run.
                lock (gate)
                {
                    failures = 0;
                    foreach (var (name, stamp) in stamps)
                    {
                        result.Stamps[name] = stamp;
                    }
                }
                Emit(ModelProgressState.Ready, force: true);
                return result;
            }
            catch (Exception exception) when (cancellation.IsCancellationRequested || exception is OperationCanceledException)
            {
                return Paused(cancellation);
            }
            catch (ModelDownloadException fault)
            {
                // The host gets the fault with this event, before the exception reaches the load.
                Emit(ModelProgressState.Failed, error: fault.Kind, force: true);
                // A ModelDownloadException ends the run; in the code shown it is raised only after
                // a second checksum mismatch on the same file.
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is treated as retryable: it becomes a DownloadFault, the job
                // waits, and the outer loop tries again with the files still not done.
                var fault = DownloadFault.Of(exception);
                lock (gate)
                {
                    // Bytes fetched in this run reset the count: progress means the next try may
                    // well finish.
                    failures = fetchedInRun > before ? 1 : failures + 1;
                }
                try
                {
                    await WaitForRetryAsync(fault, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return Paused(cancellation);
                }
            }
        }
    }

    private ModelFile? NextFile()
    {
        lock (gate)
        {
            // Catalog order, because Want keeps wanted sorted.
            return this.wanted.FirstOrDefault(f => !this.done.Contains(f.Name));
        }
    }

    /// <summary>
    /// Declared to return a result so callers can write return Paused(...), but it always throws
    /// after emitting the Paused event.
    /// </summary>
    private ModelDownloadResult Paused(CancellationToken cancellation)
    {
        Emit(ModelProgressState.Paused, force: true);
        throw new OperationCanceledException(cancellation);
    }

    private async Task WaitForRetryAsync(DownloadFault fault, CancellationToken cancellation)
    {
        int attempts;
        lock (gate)
        {
            attempts = this.failures;
        }
        // The delay grows with the count of consecutive failed passes, as BackoffAfterFailures
        // defines it.
        var delay = Timings.BackoffAfterFailures(attempts);
        var start = Now;
        // Clearing wake here means a RetryNow that arrived before this wait began does not cut it
        // short.
        this.wake = false;
        var wasOffline = false;
        SpeechLog.Write($"LocalSpeech: {this.spec.Model} download waits {(int)delay} s ({fault.LogText})");

        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var offline = !this.env.NetworkAvailable();
            var elapsed = Now - start;
            // The wait ends on any of four conditions: RetryNow was called, the network came back
            // after being seen offline, the delay passed while online, or the BackoffAfter cap
            // passed whatever the network does. For example, with a 30 s delay, going offline at
            // 10 s and back online at 12 s returns at 12 s.
            if (this.wake || wasOffline && !offline || (!offline && elapsed >= delay) || elapsed >= Timings.BackoffAfter)
            {
                this.wake = false;
                return;
            }
            // Once seen offline, a later return of the network ends the wait.
            wasOffline |= offline;
            var remaining = Math.Max(0, delay - elapsed);
            // No countdown is reported while offline, because the retry then waits for the network
            // rather than the clock. Emit's rate limit drops most of these repeats.
            Emit(ModelProgressState.Waiting,
                retryIn: offline ? null : (int)Math.Ceiling(remaining),
                error: fault.Kind);
            // Offline, the loop polls the network every second. Online, it sleeps at most 1 s and
            // at least 0.05 s, so the countdown still updates and the deadline is met closely.
            await Task.Delay(TimeSpan.FromSeconds(offline ? 1 : Math.Min(1, Math.Max(0.05, remaining))),
                cancellation).ConfigureAwait(false);
        }
    }

    private async Task<FileOutcome> FetchFileAsync(
        ModelFile file,
        HashSet<string> retriedChecksum,
        CancellationToken cancellation)
    {
        while (true)
        {
            // Each attempt gets a new FileRun. After one checksum mismatch, the retry is limited
            // to Hugging Face sources.
            var run = new FileRun(file, IndexOf(file) + 1, this.spec.Files.Count, retriedChecksum.Contains(file.Name));
            try
            {
                var outcome = await FetchAsync(run, cancellation).ConfigureAwait(false);
                Log(run, "done");
                return outcome;
            }
            catch (DownloadFault fault) when (fault.Kind == "checksum" && !cancellation.IsCancellationRequested)
            {
                // The bytes failed their check, so no resume record is saved; the partial and its
                // record are removed and the file counts as fully missing again.
                run.Stop(this, keep: false);
                ModelPartial.Remove(file.Name, this.Directory);
                lock (gate)
                {
                    missing[file.Name] = file.Bytes;
                }
                Log(run, "failed (checksum)");
                // Add returns false when the file already had its one retry, so a second mismatch
                // becomes the run's fatal fault.
                if (!retriedChecksum.Add(file.Name))
                {
                    throw new ModelDownloadException("checksum");
                }
                continue;
            }
            catch (Exception exception)
            {
                // Any other failure keeps the bytes and saves their ranges, so the next attempt
                // resumes from them.
                run.Stop(this, keep: true);
                Log(run, cancellation.IsCancellationRequested || exception is OperationCanceledException
                    ? "paused"
                    : $"failed ({DownloadFault.Of(exception).LogText})");
                throw;
            }
        }
    }

    private async Task<FileOutcome> FetchAsync(FileRun run, CancellationToken cancellation)
    {
        var file = run.File;
        var partialPath = ModelPartial.PartialPath(file.Name, this.Directory);
        // Opened before the partial record is read, so the file is held while the record is
        // adopted or the file is truncated.
        run.Open(partialPath);
        // Without a usable resume record, the file's current bytes cannot be trusted, so they are
        // discarded.
        var partial = ModelPartial.Read(file.Name, file.Sha256, file.Bytes, this.Directory);
        if (partial is null)
        {
            run.Truncate();
        }
        else
        {
            run.Ranges = partial;
        }
        // Bytes already present before this pass. For example, a 1000-byte file whose only gap is
        // (200, 500) resumes 700 bytes.
        run.Resumed = file.Bytes - run.Gaps().Sum(g => g.End - g.Start);
        using var hashStop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The hash starts before the transfer, so it consumes an already-present prefix at once
        // and then follows the writes. It is stopped through hashStop, not through the Task.Run
        // token.
        var hashTask = Task.Run(() => HashAsync(run, partialPath, hashStop.Token), CancellationToken.None);
        try
        {
            await FetchFromSourcesAsync(run, cancellation).ConfigureAwait(false);
            run.NetworkEnd = Now;
            // Close saves the final ranges and releases the write handle before the hash result is
            // awaited.
            run.Close(this);
        }
        catch
        {
            // The hash is stopped and awaited so it no longer reads the file when the failure
            // propagates.
            hashStop.Cancel();
            try
            {
                await hashTask.ConfigureAwait(false);
            }
            catch
            {
                // The verdict of a hash that has been told to stop is this exception, and not an
                // interesting one.
            }
            throw;
        }
        cancellation.ThrowIfCancellationRequested();

        // Every gap is filled at this point, so the hash runs to the file's full size.
        var sha256 = await hashTask.ConfigureAwait(false);
        if (!string.Equals(sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw DownloadFault.Checksum;
        }
        // The verified partial takes the file's own name; what is left of the partial, its
        // sidecar, goes the way every partial goes.
        var published = Path.Combine(this.Directory, file.Name);
        File.Move(partialPath, published, overwrite: true);
        ModelPartial.Remove(file.Name, this.Directory);
        // Failing to stamp the published file counts as a disk fault. Verify time is measured from
        // the end of the network transfer.
        return new FileOutcome(ModelMarker.Stamp.Of(published) ?? throw DownloadFault.Disk,
            SpeechLog.Ms(run.NetworkSeconds), SpeechLog.Ms(Now - run.NetworkEnd));
    }

    private async Task FetchFromSourcesAsync(FileRun run, CancellationToken cancellation)
    {
        var file = run.File;
        // Sources are tried in list order, each working only on the gaps left by earlier ones, and
        // the loop stops as soon as none remain.
        for (var index = 0; index < this.spec.Sources.Count && run.Gaps().Count > 0; index++)
        {
            var source = this.spec.Sources[index];
            if (run.OnlyHuggingFace && !source.IsHuggingFace)
            {
                continue;
            }
            lock (gate)
            {
                // A source that failed this file earlier in this launch is not asked again.
                if (this.skipped.TryGetValue(file.Name, out var set) && set.Contains(index))
                {
                    continue;
                }
            }
            try
            {
                await FetchAsync(run, index, cancellation).ConfigureAwait(false);
            }
            catch (SourceFailure problem)
            {
                // A failure of Hugging Face itself is the run's; a mirror's only takes that mirror
                // out for this file.
                if (source.IsHuggingFace)
                {
                    // Unwrapping the fault lets RunAsync treat it as a retryable failure of the
                    // whole pass.
                    throw problem.Fault;
                }
                lock (gate)
                {
                    if (!this.skipped.TryGetValue(file.Name, out var set))
                    {
                        this.skipped[file.Name] = set = [];
                    }
                    set.Add(index);
                }
                SpeechLog.Write($"LocalSpeech: {this.spec.Model} download file {run.Index}/{run.Count} skips {source.LogKind} for this launch ({problem.Fault.LogText})");
            }
        }
        // Every eligible source was tried and bytes are still missing; this connection fault leads
        // to a backoff and a later pass.
        if (run.Gaps().Count > 0)
        {
            throw DownloadFault.Connection;
        }
    }

    // One try of one source, over as many connections as the file's size and the settings allow.
    private async Task FetchAsync(FileRun run, int index, CancellationToken cancellation)
    {
        var file = run.File;
        var source = this.spec.Sources[index];
        // A fresh SourceState per try, so strikes, the resolved URL and NotBefore do not carry
        // over from an earlier try of the same source.
        var state = new SourceState(source);
        run.Source = state;
        run.SourcesUsed.Add(source.LogKind);
        // Resolving first makes a refusal surface before any worker starts.
        await ResolvedAsync(run, state, refresh: false, usedAt: null, cancellation).ConfigureAwait(false);

        // Only files larger than ParallelAbove use the configured number of connections; others
        // use one connection with the gaps unsplit.
        var width = file.Bytes > this.Timings.ParallelAbove ? this.env.Settings.Connections : 1;
        run.SetPieces(ModelDownloadJob.Pieces(
            run.Gaps(),
            width <= 1 ? null : this.Timings.PieceBytes));
        // Never more workers than pieces. For example, with 4 connections configured and 2 pieces,
        // 2 workers run.
        var connections = Math.Min(width, run.PieceCount);
        // The highest connection count over all sources is what the file's log line reports.
        run.Connections = Math.Max(run.Connections, connections);
        if (connections <= 0)
        {
            return;
        }
        var transfer = Now;
        lock (gate)
        {
            // Only the first transfer of the run sets the start that the estimate waits on.
            transferStart ??= transfer;
        }
        Emit(ModelProgressState.Downloading, force: true);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            // Workers are numbered 0 to connections - 1, and the number is passed on to the
            // transport with each request.
            var work = Enumerable.Range(0, connections)
                .Select(w => Task.Run(() => WorkAsync(w, run, state, stop.Token), CancellationToken.None))
                .ToArray();
            try
            {
                await Task.WhenAll(work).ConfigureAwait(false);
            }
            catch (Exception first)
            {
                // Stop the others first: the reason below must not be another worker's
                // cancellation.
                stop.Cancel();
                try
                {
                    await Task.WhenAll(work).ConfigureAwait(false);
                }
                catch
                {
                    // Each carried its own reason; the first is the one that mattered.
                }
                // The first worker in index order that failed for a reason other than cancellation
                // supplies the fault.
                var workFault = work.Select(t => t.Exception?.InnerException)
                    .FirstOrDefault(e => e is not null and not OperationCanceledException);
                // A caller's cancellation outranks any worker fault.
                cancellation.ThrowIfCancellationRequested();
                if (workFault is not null)
                {
                    throw workFault;
                }
                // Rethrows the original exception with its stack trace intact.
                ExceptionDispatchInfo.Capture(first).Throw();
            }
        }
        finally
        {
            // Network time accumulates over every source tried for the file, failed tries
            // included.
            run.NetworkSeconds += Now - transfer;
        }
    }

    // Why an attempt on a source counted against it.
    private enum StrikeKind
    {
        /// <summary>
        /// No response or no first byte within the first-byte window.
        /// </summary>
        FirstByte,
        /// <summary>
        /// Silence after bytes had arrived, or a 429 refusal.
        /// </summary>
        Stall,
        /// <summary>
        /// The connection failed after bytes had arrived.
        /// </summary>
        Dropped,
    }

    private async Task<(Uri Url, double ResolvedAt)> ResolvedAsync(
        FileRun run,
        SourceState source,
        bool refresh,
        double? usedAt,
        CancellationToken cancellation)
    {
        // A mirror's URL needs no resolving and is used as built, with the file's size from the
        // catalog.
        var url = source.Source.Url(this.spec.Repo, this.spec.Revision, run.File.Name);
        Task<ModelResolved> Resolve(CancellationToken token) => source.Source.IsHuggingFace
            ? this.env.Transport.ResolveAsync(url, token)
            : Task.FromResult(new ModelResolved(url, run.File.Bytes, null, null));

        // One resolve per source at a time; workers that queue here then reuse what the first one
        // got.
        await source.Resolving.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // A URL that another worker renewed after this one's was handed out is used as it is.
            if (source.Resolved is { } known && (usedAt is { } used ? source.ResolvedAt > used : !refresh))
            {
                return (known.Url, source.ResolvedAt);
            }
            var now = Now;
            // A source throttled by an earlier 5xx or 429 is not asked again before NotBefore.
            if (source.NotBefore > now)
            {
                await Task.Delay(TimeSpan.FromSeconds(source.NotBefore - now), cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
            }
            var result = await Resolve(cancellation).ConfigureAwait(false);
            source.Resolved = result;
            source.ResolvedAt = Now;
            return (result.Url, source.ResolvedAt);
        }
        catch (ModelTransportException exception) when (exception.Kind == TransportFailure.Http)
        {
            // A 5xx delays the next resolve by one failure's backoff; a 429 delays it by
            // Retry-After, clamped, or 60 s without one.
            if (exception.Status >= 500)
            {
                source.NotBefore = Now + this.Timings.BackoffAfterFailures(1);
            }
            else if (exception.Status == 429)
            {
                source.NotBefore = Now + this.Timings.ClampWait(exception.RetryAfter ?? 60);
            }
            // FetchFromSourcesAsync ends the whole pass when this comes from Hugging Face, and
            // skips only the mirror otherwise.
            throw new SourceFailure(DownloadFault.Http(exception.Status));
        }
        finally
        {
            source.Resolving.Release();
        }
    }

    private void Strike(StrikeKind kind, FileRun run, SourceState source)
    {
        // Every strike counts as a retry in the file's log line, including one that ends the
        // source.
        run.Retries++;
        int count;
        // Workers of one source share the counter, so it is locked on the SourceState.
        lock (source)
        {
            count = ++source.Strikes;
        }
        // A mirror that misses its first byte is dropped for this file at once.
        if (kind == StrikeKind.FirstByte && !source.Source.IsHuggingFace)
        {
            throw new SourceFailure(DownloadFault.Timeout);
        }
        // Otherwise the source fails on its StrikesPerSource-th strike. With a limit of 3, the
        // third strike throws the fault that matches the last strike's kind.
        if (count >= this.Timings.StrikesPerSource)
        {
            throw new SourceFailure(kind switch
            {
                StrikeKind.FirstByte => DownloadFault.Timeout,
                StrikeKind.Dropped => DownloadFault.Connection,
                _ => DownloadFault.Stall,
            });
        }
    }

    /// <summary>
    /// Raised inside StreamAsync and turned into a strike by PieceAsync.
    /// </summary>
    private sealed class StrikeException(StrikeKind kind) : Exception
    {
        public StrikeKind Kind { get; } = kind;
    }

    /// <summary>
    /// A refusal that PieceAsync answers with a renewal (403, 410) or with a wait (429), not with
    /// the end of the source.
    /// </summary>
    private sealed class PieceSignal(int status, int? retryAfterSeconds) : Exception
    {
        public int Status { get; } = status;

        public int? RetryAfterSeconds { get; } = retryAfterSeconds;
    }

    private sealed class SourceState(ModelSource source)
    {
        public ModelSource Source { get; } = source;

        /// <summary>
        /// The last resolve result, shared by all workers on this source.
        /// </summary>
        public ModelResolved? Resolved;

        /// <summary>
        /// Now when Resolved was set; negative infinity means never resolved.
        /// </summary>
        public double ResolvedAt = double.NegativeInfinity;

        public readonly SemaphoreSlim Resolving = new(1, 1);

        /// <summary>
        /// Strikes against this source so far, changed only under lock on this object.
        /// </summary>
        public int Strikes;

        /// <summary>
        /// Time before which ResolvedAsync will not resolve again; negative infinity means no
        /// throttle.
        /// </summary>
        public double NotBefore = double.NegativeInfinity;
    }

    private async Task StreamAsync(int worker, Piece piece, Uri url, FileRun run, SourceState source, CancellationToken cancellation)
    {
        // Hugging Face gets the stall window for its first byte; mirrors get their own, usually
        // separate, window.
        var firstByteWaitSeconds = source.Source.IsHuggingFace ? this.Timings.StallSeconds : this.Timings.MirrorFirstByteSeconds;
        using var watch = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        RangeResponse response;
        // One timer covers both the request and every read; it is restarted after each chunk that
        // arrives.
        watch.CancelAfter(TimeSpan.FromSeconds(firstByteWaitSeconds));
        try
        {
            response = await this.env.Transport
                .FetchAsync(url, piece.Offset, piece.End, worker, watch.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new StrikeException(StrikeKind.FirstByte);
        }
        catch (ModelTransportException transport) when (transport.Kind == TransportFailure.Http)
        {
            throw Signal(transport.Status, transport.RetryAfter);
        }
        using (response)
        {
            switch (response.Status)
            {
                // A full-body response is not the range that was asked for, so the source fails
                // this file.
                case 200:
                    throw new SourceFailure(DownloadFault.Range);
                case 206:
                    // The range must start at the piece's offset, end before its exclusive end,
                    // and, when a total is given, match the file's size. For a piece [1000, 2000),
                    // 1000-1999 is accepted; a shorter range is also accepted, and PieceAsync
                    // requeues the rest.
                    if (response.ContentRange is not { } range || range.First != piece.Offset || range.Last >= piece.End
                        || range.Total is { } total && total != run.File.Bytes)
                    {
                        throw new SourceFailure(DownloadFault.Range);
                    }
                    break;
                default:
                    throw Signal(response.Status, response.RetryAfter);
            }

            // Read size follows ReadBytes but never exceeds 256 KiB.
            var buffer = new byte[Math.Min(this.Timings.ReadBytes, 256 * 1024)];
            var gotByte = false;
            while (true)
            {
                int count;
                try
                {
                    count = await response.Body.ReadAsync(buffer, watch.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // A timeout after some bytes is a stall; before any bytes, it is a first-byte
                    // strike.
                    throw new StrikeException(gotByte ? StrikeKind.Stall : StrikeKind.FirstByte);
                }
                if (count == 0)
                {
                    break;
                }
                gotByte = true;
                // Progress, not a finished transfer: only sustained silence is a stall.
                watch.CancelAfter(TimeSpan.FromSeconds(this.Timings.StallSeconds));
                Write(buffer.AsSpan(0, count), piece, run);
            }
            // End of body through the caller's cancellation is not treated as a finished range.
            cancellation.ThrowIfCancellationRequested();
        }
    }

    private static Exception Signal(int status, int? retryAfter)
    {
        return status switch
        {
            // A lapsed signed URL arrives as one of these: the piece renews its URL instead of
            // failing the source.
            403 or 410 => new PieceSignal(status, null),
            429 => new PieceSignal(status, retryAfter ?? 60),
            _ => new SourceFailure(DownloadFault.Http(status)),
        };
    }

    private void Write(ReadOnlySpan<byte> data, Piece piece, FileRun run)
    {
        // Bytes still due for the piece; anything a read returns past its end is dropped. For
        // example, with 100 bytes left and a 300-byte read, only 100 are written.
        var remaining = piece.End - piece.Offset;
        if (remaining <= 0)
        {
            return;
        }
        var bytes = data.Length > remaining ? data[..(int)remaining] : data;
        // WriteAt throws OperationCanceledException once the run is stopped, which ends this
        // worker.
        run.WriteAt(piece.Offset, bytes);
        var advanced = (long)bytes.Length;
        piece.Offset += advanced;
        lock (gate)
        {
            fetchedInRun += advanced;
            // Missing is recomputed from the ranges on disk, not decremented, so it also reflects
            // bytes written by other workers.
            missing[run.File.Name] = run.File.Bytes - run.RangesTotal;
        }
        // Unforced, so the resume record is saved only after FlushEvery new bytes.
        run.Flush(this, force: false);
        Emit(ModelProgressState.Downloading);
    }

    // Hashes the file while it is being written, as far as its contiguous prefix reaches, so the
    // check finishes soon after the last byte rather than a whole read of the file later.
    private async Task<string> HashAsync(FileRun run, string path, CancellationToken cancellation)
    {
        // The resulting lowercase hex is compared without regard to case in FetchAsync.
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var size = run.File.Bytes;
        var buffer = new byte[this.Timings.ReadBytes];
        long hashed = 0;
        SafeFileHandle? handle = null;
        try
        {
            while (hashed < size)
            {
                // Waits until the contiguous prefix extends beyond what has been hashed, then
                // hashes up to its end.
                var end = await run.WaitPrefixAsync(hashed, cancellation).ConfigureAwait(false);
                if (handle is null)
                {
                    // Opened only once bytes exist, sharing write and delete access because the
                    // writer holds the file open.
                    handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                }
                while (hashed < end)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var want = (int)Math.Min(buffer.Length, end - hashed);
                    var count = RandomAccess.Read(handle, buffer.AsSpan(0, want), hashed);
                    if (count <= 0)
                    {
                        // A read that returns nothing inside the written prefix means the file
                        // does not hold what the ranges claim.
                        throw DownloadFault.Disk;
                    }
                    hasher.AppendData(buffer, 0, count);
                    hashed += count;
                }
            }
            return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            handle?.Dispose();
        }
    }

    internal void Emit(
        ModelProgressState state,
        int? retryIn = null,
        string? error = null,
        bool force = false)
    {
        ModelProgress progress;
        lock (gate)
        {
            var now = Now;
            // A new state or a new error always gets through; an unforced repeat of the same state
            // and error is dropped if it comes within ProgressEvery of the previous event.
            var changed = lastEmit is not { } last || last.State != state || last.Fault != error;
            if (!force && !changed && now - (lastEmit?.At ?? double.NegativeInfinity) < this.Timings.ProgressEvery)
            {
                return;
            }

            var total = this.spec.TotalBytes;
            // Files already done count as zero; a file with no missing entry counts at its full
            // size.
            var missingNow = this.wanted.Where(f => !this.done.Contains(f.Name))
                .Sum(f => Math.Max(0L, this.missing.TryGetValue(f.Name, out var m) ? m : f.Bytes));
            var loaded = Math.Max(0L, total - missingNow);
            // The rate is smoothed exponentially with a 5 s time constant. For example, after 1 s
            // the weight is about 0.18, so a previous 10 MB/s with an instant 20 MB/s becomes
            // about 11.8 MB/s.
            if (rateSample is { } sample && now - sample.At >= this.Timings.ProgressEvery)
            {
                var instant = (fetchedInRun - sample.Fetched) / (now - sample.At);
                var weight = 1 - Math.Exp(-(now - sample.At) / 5);
                rate = rate is { } previous ? previous + (instant - previous) * weight : instant;
                rateSample = (now, fetchedInRun);
            }
            else if (rateSample is null && state == ModelProgressState.Downloading)
            {
                // Sampling begins with the first Downloading event, so waits before the transfer
                // do not dilute the rate.
                rateSample = (now, fetchedInRun);
            }
            int? estimate = null;
            // The estimate appears only while downloading, at least 3 s into the transfer, and
            // with a rate above 1 B/s. For example, 60 MB missing at 2 MB/s gives 30 s.
            if (state == ModelProgressState.Downloading && transferStart is { } start && now - start >= 3 && rate is > 1)
            {
                estimate = (int)Math.Ceiling(missingNow / rate!.Value);
            }

            lastEmit = (now, state, error);
            progress = new ModelProgress(
                Model: this.spec.Model,
                Done: loaded,
                Total: total,
                State: state,
                EtaSeconds: estimate,
                RetryInSeconds: state == ModelProgressState.Waiting ? retryIn : null,
                Error: state is ModelProgressState.Waiting or ModelProgressState.Failed ? error : null);
        }
        // The host's callback runs after gate is released, so it does not run while the job's
        // shared state is locked.
        this.env.Progress(progress);
    }

    private void Log(FileRun run, string outcome)
    {
        // Verify time is reported only for a finished file whose transfer end was recorded.
        var verify = outcome == "done" && run.NetworkEnd > 0 ? SpeechLog.Ms(Now - run.NetworkEnd) : 0;
        // Sources are sorted, so the same set always logs the same way.
        var source = run.SourcesUsed.Count == 0 ? "none" : string.Join("+", run.SourcesUsed.Order());
        SpeechLog.Write($"LocalSpeech: {this.spec.Model} download file {run.Index}/{run.Count} {outcome}: {run.File.Bytes} B,"
            + $" fetched {run.Fetched} B, resumed {run.Resumed} B, network {SpeechLog.Ms(run.NetworkSeconds)} ms,"
            + $" verify {verify} ms, source {source}, connections {run.Connections}, retries {run.Retries}");
    }

    private sealed record FileOutcome(ModelMarker.Stamp Stamp, int NetworkMs, int VerifyMs);

    // One file's pass: where the bytes land, and everything the run recorded about why.
    private sealed class FileRun(ModelFile file, int index, int count, bool onlyHuggingFace)
    {
        /// <summary>
        /// Guards pieces, stream, Ranges, pulse and the Stopped check against the workers, the hash
        /// and Stop.
        /// </summary>
        private readonly object sync = new();
        private readonly List<Piece> pieces = [];
        private FileStream? stream;
        /// <summary>
        /// Completed and replaced whenever the prefix grows or the run stops, which wakes the
        /// hash's wait.
        /// </summary>
        private TaskCompletionSource pulse = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ModelFile File => file;

        public int Index => index;

        public int Count => count;

        public bool OnlyHuggingFace => onlyHuggingFace;

        /// <summary>
        /// Byte intervals present in the partial file; the record that Flush saves and the hash's
        /// prefix both come from it.
        /// </summary>
        public ByteRanges Ranges = new();

        public long RangesTotal
        {
            get
            {
                lock (sync)
                {
                    return Ranges.Total;
                }
            }
        }

        /// <summary>
        /// Ranges.Total at the last saved resume record.
        /// </summary>
        public long Flushed;

        public long Resumed;

        /// <summary>
        /// Bytes written in this pass, for the log.
        /// </summary>
        public long Fetched;

        public SourceState? Source;

        public readonly HashSet<string> SourcesUsed = [];

        public int Connections;

        public int Retries;

        public double NetworkSeconds;

        public double NetworkEnd;

        /// <summary>
        /// Once set, Take hands out no more pieces, WriteAt refuses bytes and the hash's wait
        /// throws.
        /// </summary>
        public bool Stopped;

        public List<(long Start, long End)> Gaps()
        {
            lock (sync)
            {
                return Ranges.Gaps(file.Bytes);
            }
        }

        public int PieceCount
        {
            get
            {
                lock (sync)
                {
                    return pieces.Count;
                }
            }
        }

        public void Open(string path)
        {
            try
            {
                // Locked for writing and readable while writing: the background hash reads the
                // same file while it is written.
                stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Delete, bufferSize: 0);
            }
            catch (IOException)
            {
                // The file is held by another handle that does not share it in a way this open
                // allows, which becomes a locked-file fault.
                throw DownloadFault.Locked;
            }
            catch (UnauthorizedAccessException)
            {
                throw DownloadFault.Disk;
            }
        }

        public void Truncate()
        {
            try
            {
                stream?.SetLength(0);
            }
            catch (IOException)
            {
                throw DownloadFault.Disk;
            }
        }

        public void SetPieces(List<(long Start, long End)> list)
        {
            lock (sync)
            {
                pieces.Clear();
                pieces.AddRange(list.Select(p => new Piece(p.Start, p.End)));
            }
        }

        public Piece? Take()
        {
            lock (sync)
            {
                // Pieces are taken from the front of a queue ordered by offset.
                if (Stopped || pieces.Count == 0)
                {
                    return null;
                }
                var next = pieces[0];
                pieces.RemoveAt(0);
                return next;
            }
        }

        public void Requeue(Piece piece)
        {
            lock (sync)
            {
                // A piece whose bytes have all been written is dropped.
                if (piece.Offset >= piece.End)
                {
                    return;
                }
                var rest = new Piece(piece.Offset, piece.End);
                // Inserting by offset keeps the queue ordered, so lower offsets are still handed
                // out first.
                var position = pieces.FindIndex(p => p.Offset > rest.Offset);
                pieces.Insert(position < 0 ? pieces.Count : position, rest);
            }
        }

        // A gap is only ever one worker's to write, so the lock here is not doing mutual exclusion
        // between writers: it is making the book and the file change together, so the hash never
        // reads a prefix the file does not contain.
        public void WriteAt(long offset, ReadOnlySpan<byte> bytes)
        {
            TaskCompletionSource? release = null;
            lock (sync)
            {
                if (Stopped || stream is null)
                {
                    throw new OperationCanceledException();
                }
                try
                {
                    RandomAccess.Write(stream.SafeFileHandle, bytes, offset);
                }
                catch (IOException)
                {
                    throw DownloadFault.Disk;
                }
                // The hash is woken only when the contiguous prefix grew; a write beyond a hole
                // leaves it waiting.
                var before = Ranges.PrefixEnd;
                Ranges.Insert(offset, offset + bytes.Length);
                Fetched += bytes.Length;
                if (Ranges.PrefixEnd > before)
                {
                    release = pulse;
                    pulse = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
            // Completion happens outside the lock, and the continuations were created to run
            // asynchronously.
            release?.TrySetResult();
        }

        public void Flush(ModelDownloadJob job, bool force)
        {
            lock (sync)
            {
                if (stream is null)
                {
                    return;
                }
                var total = Ranges.Total;
                // Nothing to save when no bytes are present or nothing changed; unless forced,
                // saving waits for FlushEvery new bytes. For example, with 8 MB as FlushEvery, 5
                // MB of new bytes is not saved yet.
                if (total == 0 || total == Flushed || !force && total - Flushed < job.Timings.FlushEvery)
                {
                    return;
                }
                try
                {
                    // The data is forced to disk before the record that describes it is written.
                    stream.Flush(true);
                    ModelPartial.Write(file.Name, file.Sha256, file.Bytes, Ranges, job.Directory);
                    Flushed = total;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A failed save only loses resume state; the bytes already written stay.
                }
            }
        }

        public void Close(ModelDownloadJob job)
        {
            // Record the boundary first, so a short run still has its progress on disk.
            Flush(job, force: true);
            lock (sync)
            {
                if (stream is null)
                {
                    return;
                }
                try
                {
                    stream.Dispose();
                }
                catch (IOException)
                {
                    throw DownloadFault.Disk;
                }
                finally
                {
                    // The handle is forgotten even if disposal fails, so a later Flush or Stop
                    // skips it.
                    stream = null;
                }
            }
        }

        public void Stop(ModelDownloadJob job, bool keep)
        {
            var first = false;
            lock (sync)
            {
                // Only the first Stop saves resume state; a later call just releases the handle
                // again.
                first = !Stopped;
                Stopped = true;
            }
            if (first && keep)
            {
                Flush(job, force: true);
            }
            lock (sync)
            {
                try
                {
                    // Errors while closing are ignored during stop.
                    stream?.Dispose();
                }
                catch (IOException)
                {
                }
                stream = null;
            }
            // The hash may be waiting for a prefix that will never grow; waking it lets it see
            // Stopped and throw.
            WakeHash();
        }

        public void WakeHash()
        {
            TaskCompletionSource release;
            lock (sync)
            {
                release = pulse;
                pulse = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            release.TrySetResult();
        }

        // The hash's wait: returns the end of the contiguous prefix once it reaches past what has
        // already been hashed.
        public async Task<long> WaitPrefixAsync(long hashed, CancellationToken cancellation)
        {
            while (true)
            {
                Task pulse;
                lock (sync)
                {
                    var boundary = Ranges.PrefixEnd;
                    if (boundary > hashed)
                    {
                        return boundary;
                    }
                    if (Stopped)
                    {
                        throw new OperationCanceledException();
                    }
                    // The pulse is captured under the same lock as the check, so a write between
                    // the check and the wait is not missed.
                    pulse = this.pulse.Task;
                }
                cancellation.ThrowIfCancellationRequested();
                await pulse.WaitAsync(cancellation).ConfigureAwait(false);
            }
        }
    }

    // An interval whose bytes are not all in hand yet. The offset is where the next bytes for it
    // are due; what remains is the difference between it and the end.
    private sealed class Piece(long offset, long end)
    {
        /// <summary>
        /// Advanced by Write as bytes land; the piece is complete when it reaches End.
        /// </summary>
        public long Offset = offset;

        public readonly long End = end;
    }

    // Cut into pieces no wider than size, so a connection that stalls holds at most that much of
    // the file back. Without a size the gaps are used as they are.
    internal static List<(long Start, long End)> Pieces(
        List<(long Start, long End)> gaps,
        long? size)
    {
        // Without a usable size, the gaps are returned as the same list.
        if (size is null or <= 0)
        {
            return gaps;
        }
        var pieces = new List<(long Start, long End)>();
        foreach (var (start, end) in gaps)
        {
            var offset = start;
            // For example, gaps (0, 10) and (15, 18) with size 4 give (0, 4), (4, 8), (8, 10) and
            // (15, 18).
            while (offset < end)
            {
                var next = Math.Min(offset + size.Value, end);
                pieces.Add((offset, next));
                offset = next;
            }
        }
        return pieces;
    }

    private async Task WorkAsync(int worker, FileRun run, SourceState source, CancellationToken cancellation)
    {
        // Each worker pulls pieces until the queue is empty or the run is stopped; an exception
        // ends this worker, and FetchAsync then stops the others.
        while (run.Take() is { } piece)
        {
            await PieceAsync(worker, piece, run, source, cancellation).ConfigureAwait(false);
        }
    }

    private async Task PieceAsync(
        int worker,
        Piece piece,
        FileRun run,
        SourceState source,
        CancellationToken cancellation)
    {
        // Null on the first try, so a URL already known for the source is reused; after a refusal
        // it holds the refused URL's time, which forces a renewal unless another worker already
        // renewed.
        double? usedAt = null;
        // Where the last refusal stood: the piece's offset when its URL was refused.
        long? refusedAt = null;
        while (true)
        {
            var (url, resolvedAt) = await ResolvedAsync(run, source, refresh: false, usedAt: usedAt, cancellation)
                .ConfigureAwait(false);
            // Offset before this attempt: if it has not moved when a transport error comes, no
            // bytes arrived, and the strike counts as a first-byte failure.
            var progress = piece.Offset;
            try
            {
                await StreamAsync(worker, piece, url, run, source, cancellation).ConfigureAwait(false);
                // A range that ended before the piece's end puts the rest back to be asked for
                // again.
                run.Requeue(piece);
                return;
            }
            catch (PieceSignal signal) when (signal.Status is 403 or 410)
            {
                // A refused URL is renewed; a second refusal with no bytes in between ends the
                // source for this file.
                if (piece.Offset == refusedAt)
                {
                    throw new SourceFailure(DownloadFault.Http(signal.Status));
                }
                refusedAt = piece.Offset;
                usedAt = resolvedAt;
            }
            catch (PieceSignal signal)
            {
                // A 429 counts as a stall strike and then waits Retry-After, clamped, or 60 s
                // without one, before the same piece is asked for again.
                Strike(StrikeKind.Stall, run, source);
                await Task.Delay(TimeSpan.FromSeconds(this.Timings.ClampWait(signal.RetryAfterSeconds ?? 60)), cancellation)
                    .ConfigureAwait(false);
            }
            catch (StrikeException strike)
            {
                Strike(strike.Kind, run, source);
            }
            catch (ModelTransportException)
            {
                // A failure before any bytes of this attempt is a first-byte strike, which ends a
                // mirror at once; after bytes it counts as a dropped connection. Either way the
                // loop retries from the piece's current offset.
                Strike(progress == piece.Offset ? StrikeKind.FirstByte : StrikeKind.Dropped, run, source);
            }
            catch (IOException)
            {
                Strike(progress == piece.Offset ? StrikeKind.FirstByte : StrikeKind.Dropped, run, source);
            }
        }
    }
}
