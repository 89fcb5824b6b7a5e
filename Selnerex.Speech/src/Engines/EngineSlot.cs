namespace Selnerex.Speech.Engines;

/// <summary>
/// One loaded decoding engine: the model, the folder it was loaded from, the
/// engine itself, and the turn lock that serializes every decode on it and
/// keeps Close from disposing the engine under a decode.
/// </summary>
internal sealed class EngineSlot
{
    private ISpeechEngine engine;
    private readonly EngineActivity activity;
    private readonly SemaphoreSlim turn = new(1, 1);
    private bool closed;
    private DateTime lastWork;
    private bool decodedSinceLoad;

    public EngineSlot(string model, string directory, ISpeechEngine engine, EngineActivity activity)
    {
        this.engine = engine;
        this.activity = activity;
        lastWork = DateTime.UtcNow;
        Model = model;
        Directory = directory;
    }

    public string Model { get; }
    public string Directory { get; }

    public bool HasDeadline => engine.HasDeadline;

    public async Task<LocalTranscript?> DecodeAsync(
        float[] samples,
        IReadOnlyList<string> languages,
        IReadOnlyList<string> hints,
        int? deadlineMs,
        CancellationToken cancellation)
    {
        // Taken outside the try. A cancelled wait throws without holding the turn, so there is
        // nothing to release.
        await turn.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Rechecked after getting the turn, because CloseAsync may have disposed the engine
            // while this call waited.
            if (closed || cancellation.IsCancellationRequested)
                return null;
            var started = DateTime.UtcNow;
            // Records whether this is the first decode since load, and the idle seconds since the
            // last decode ended (or since construction).
            var timing = new LocalCallTiming(!decodedSinceLoad, (started - lastWork).TotalSeconds);
            activity.Begin();
            LocalTranscript? transcript;
            try
            {
                // Runs on a dedicated thread and ignores cancellation once started. The turn stays
                // held until the engine returns, which is what keeps CloseAsync from disposing it
                // mid-decode.
                transcript = await Task.Factory.StartNew(
                        () => engine.Decode(samples, languages, hints, deadlineMs),
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                SpeechLog.Write($"LocalSpeech: {Model} decode failed ({ex.GetType().Name})");
                transcript = null;
            }
            finally
            {
                // In finally so every Begin is matched by an End, even when the decode throws.
                activity.End();
                lastWork = DateTime.UtcNow;
                decodedSinceLoad = true;
            }
            if (transcript is null)
                return null;
            var text = transcript.Text.Trim();
            // Empty text is kept when a language or stats came back. Only a wholly empty result
            // becomes null.
            if (text.Length == 0 && transcript.Language is null && transcript.Stats is null)
                return null;
            return transcript with
            {
                Text = text,
                Stats = LocalTranscript.Loggable(transcript.Stats),
                Timing = timing,
            };
        }
        finally
        {
            turn.Release();
        }
    }

    /// <summary>
    /// Frees the engine once the decode in flight on it, if any, has returned,
    /// by waiting for the turn. A failure while disposing is logged, not thrown.
    /// </summary>
    public async Task CloseAsync()
    {
        // No cancellation here: closing always waits out a running decode. A second close finds
        // closed set and does nothing.
        await turn.WaitAsync().ConfigureAwait(false);
        try
        {
            if (closed)
                return;
            closed = true;
            try
            {
                engine.Dispose();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                SpeechLog.Write($"LocalSpeech: {Model} close failed ({ex.GetType().Name})");
            }
        }
        finally
        {
            turn.Release();
        }
    }
}

/// <summary>
/// What is happening on an engine, for the host's shutdown wait: decode calls
/// in flight, and a dictation whose final decode is still pending. A pending
/// dictation stops holding the engine busy once <see cref="PendingLimit"/> has passed.
/// </summary>
internal sealed class EngineActivity
{
    /// <summary>
    /// 660 s is 11 minutes.
    /// </summary>
    public static readonly TimeSpan PendingLimit = TimeSpan.FromSeconds(660);

    private readonly object gate = new();
    private int calls;
    private DateTime? pendingSince;

    public void Begin()
    {
        lock (gate) calls++;
    }

    public void End()
    {
        // Clamped so an unmatched End cannot drive the count below zero.
        lock (gate) calls = Math.Max(0, calls - 1);
    }

    public void DictationPending()
    {
        // Each call restarts the PendingLimit clock.
        lock (gate) pendingSince = DateTime.UtcNow;
    }

    public void DictationEnded()
    {
        lock (gate) pendingSince = null;
    }

    public bool IsQuiet
    {
        get
        {
            // Quiet means no calls in flight, and either no dictation pending or one pending
            // longer than PendingLimit.
            lock (gate)
                return calls == 0 && (pendingSince is not { } since || DateTime.UtcNow - since > PendingLimit);
        }
    }

    /// <summary>Waits until IsQuiet reads true, polling every 100 ms.</summary>
    public async Task WaitUntilQuietAsync(CancellationToken cancellation)
    {
        // A cancelled token makes Task.Delay throw here.
        while (!IsQuiet)
            await Task.Delay(100, cancellation).ConfigureAwait(false);
        // A cancelled wait throws even when the engine is already quiet.
        cancellation.ThrowIfCancellationRequested();
    }
}
