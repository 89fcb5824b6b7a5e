/*
 * Wraps a Whisper.net factory as a speech engine that turns 16 kHz float samples into a
 * LocalTranscript with a compact trace marker. Open resolves the model file, loads the factory,
 * probes optional native hooks through reflection and function pointers, and runs a warm-up
 * decode. Decode picks a first language, runs greedy passes through RunPass, may redo them with
 * the top-scoring allowed language or without the glossary prompt, and then applies a no-speech
 * gate. During a hooked pass a Call sits in a static table keyed by the native context, where
 * OnLogits looks it up; the pass removes it when it ends. lastLanguage carries a mix's settled
 * language from one Decode call to the next.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Whisper.net;

namespace Selnerex.Speech.Engines;

internal sealed partial class WhisperEngine : ISpeechEngine, IDisposable
{
    internal const string FullModelFile = "ggml-large-v3-q5_0.bin";
    /// <summary>
    /// Used as the first non-text token id when no native hooks are available; tokens below it
    /// count as spoken text when a pass averages log-probabilities.
    /// </summary>
    private const int MultilingualEot = 50257;

    /// <summary>
    /// Nullable so Dispose can swap it out once; Decode, RunPass and DetectAmong treat null as a
    /// closed engine.
    /// </summary>
    private WhisperFactory? factory;
    /// <summary>
    /// The first entry doubles as the path reported when none of these files exists.
    /// </summary>
    internal static readonly string[] ModelFiles = ["ggml-large-v3-turbo.bin", "ggml-large-v3-turbo-q8_0.bin", "ggml-large-v3-turbo-q5_0.bin"];

    public bool HasDeadline => true;

    private WhisperEngine(WhisperFactory factory, NativeWhisper? native, int threads)
    {
        this.factory = factory;
        this.native = native;
        this.threads = threads;
    }

    /// <summary>The directory's single supported model file, if it is that
    /// unambiguous.</summary>
    internal static string? ModelFile(string directory)
    {
        // Scans every name, so two present files give null rather than whichever comes first;
        // exactly one present file is returned as its full path.
        string? found = null;
        foreach (string name in ModelFiles)
        {
            string path = Path.Combine(directory, name);
            if (!File.Exists(path)) continue;
            if (found != null) return null; // two layouts present: ambiguous
            found = path;
        }
        // Missing everywhere: the caller reports the default path.
        return found ?? Path.Combine(directory, ModelFiles[0]);
    }

    /// <summary>Loads the model. <paramref name="threadCount"/> defaults to half
    /// the processors, kept between four (fewer on small machines) and eight.</summary>
    public static WhisperEngine Open(string directory, int? threadCount = null, bool full = false)
    {
        string modelPath;
        if (!full)
        {
            // A null here means ModelFile found more than one candidate, which is reported instead
            // of picking one.
            modelPath = ModelFile(directory)
                ?? throw new InvalidOperationException("two Whisper model files");
        }
        else
        {
            modelPath = Path.Combine(directory, FullModelFile);
        }
        // Covers both the full model and the default path ModelFile returns when nothing was
        // found.
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("model file missing");

        NativeSupport.LocateWhisperRuntime();
        var factory = WhisperFactory.FromPath(NativeSupport.ForNative(modelPath),
            new WhisperFactoryOptions { UseGpu = false, UseFlashAttention = true });
        // From here on any failure, including a warm-up out-of-memory error, disposes the factory
        // before the exception propagates, so a failed Open leaves no loaded model behind.
        try
        {
            // One processor is built and dropped before the native lookups.
            using (factory.CreateBuilder().Build()) { }

            var native = NativeWhisper.TryCreate(factory);
            if (native != null && !native.IsMultilingual)
            {
                // The hooks rely on the multilingual vocabulary.
                throw new InvalidOperationException("not a multilingual model");
            }
            // Example: 16 processors give 8, clamped to 8; 6 give 3, raised to 4; 2 give 1, raised
            // to min(4, 2) = 2. An explicit threadCount bypasses the clamp entirely.
            int threads = threadCount ?? Math.Clamp(
                Environment.ProcessorCount / 2, Math.Min(4, Environment.ProcessorCount), 8);
            var engine = new WhisperEngine(factory, native, threads);
            // Noted once per load, to tell the two paths apart in a trace.
            if (native == null) SpeechLog.Write(
                "LocalSpeech: " + (full ? "full" : "mix") + " engine in basic mode (native hooks unavailable)");
            // SDR_WARM_SHAPE=0 skips the warm-up decode.
            if (Environment.GetEnvironmentVariable("SDR_WARM_SHAPE") != "0") engine.WarmUp();
            return engine;
        }
        catch
        {
            factory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Exchange makes disposal happen at most once even if Dispose races with itself; later calls
    /// see null and do nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref factory, null)?.Dispose();

    /// <summary>Runs one throwaway two-second decode so the first real request
    /// finds a warm backend. The input is faint noise rather than silence.</summary>
    private void WarmUp()
    {
        var noise = new float[32000];
        // A linear congruential generator fills the buffer; the top 24 bits of the state scaled to
        // [0, 1), centred and multiplied by 0.002 give samples within about ±0.001.
        uint state = 0x2545F491;
        for (int i = 0; i < noise.Length; i++)
        {
            state = state * 1664525 + 1013904223;
            noise[i] = ((state >> 8) / 16777216f - 0.5f) * 0.002f;
        }
        try
        {
            Decode(noise, ["en"], ["Selnerex", "GitHub"], null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Warm-up is an optimization; the next real request decodes from
            // scratch.
        }
        // Cleared so no language from the warm-up decode carries into the first real request.
        lastLanguage = null;
    }

    /// <summary>Setting <c>SDR_WHISPER_AUDIO_CTX=0</c> decodes at the library's own
    /// fixed window.</summary>
    private static bool AudioCtxEnabled =>
        Environment.GetEnvironmentVariable("SDR_WHISPER_AUDIO_CTX") != "0";

    /// <summary>Setting <c>SDR_WHISPER_NO_SPEECH=0</c> keeps transcripts the
    /// no-speech gate would drop.</summary>
    private static bool NoSpeechCheckOn =>
        Environment.GetEnvironmentVariable("SDR_WHISPER_NO_SPEECH") != "0";

    public LocalTranscript? Decode(float[] samples, IReadOnlyList<string> languages,
        IReadOnlyList<string> hints, int? deadlineMs)
    {
        // A closed engine decodes nothing.
        if (factory == null || samples.Length == 0) return null;
        var overall = Stopwatch.StartNew();
        // A zero or negative deadline still becomes a 1 ms budget, so the token cancels almost at
        // once instead of the constructor receiving a non-positive span; no deadline means no
        // token source at all.
        using var budget = deadlineMs is { } deadline
            ? new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Max(1, deadline)))
            : null;
        var cancellation = budget?.Token ?? CancellationToken.None;
        int length = samples.Length;
        // Up to 30 seconds at 16 kHz: sized window, token cap and the hooks apply.
        bool shortInput = length <= WhisperRules.WindowSamples;
        // With hooks a code counts if the native vocabulary knows it; without hooks it must be in
        // the route's fixed Whisper code set. The null-lifted comparison makes a missing native
        // lookup count as false.
        var codes = WhisperRules.Languages(languages,
            code => native?.LanguageId(code) >= 0
                    || (native == null && LocalSpeechRoute.WhisperCodes.Contains(code)));
        var (allowed, prompt) = WhisperRules.Glossary(length, hints,
            native == null ? null : new Func<string, int>(native.TokenCount));
        // Zero means the library default window; the marker later shows it as 1500.
        int audioCtx = shortInput && AudioCtxEnabled ? WhisperRules.AudioCtxFrames(length) : 0;
        int cap = shortInput ? WhisperRules.TokenCap(length) : 0;

        // One code decodes with it. With the hooks a mix starts from the language
        // the last utterance settled on; otherwise the decoder picks among the
        // configured codes first.
        bool reusing = native != null && shortInput;
        int detectMs = 0;
        string firstLanguage;
        if (codes.Count == 1) firstLanguage = codes[0];
        else if (codes.Count == 0) firstLanguage = "auto"; // nothing configured
        else if (reusing)
        {
            var last = lastLanguage;
            firstLanguage = last != null && codes.Contains(last) ? last : codes[0];
        }
        else
        {
            var detectStart = overall.Elapsed;
            firstLanguage = DetectAmong(samples, codes) ?? codes[0]; // null (cancelled): the first pass reports it
            detectMs = SpeechLog.Ms(overall.Elapsed - detectStart);
            if (cancellation.IsCancellationRequested) return null;
        }

        // Only this first pass may measure Shares, and only when hooks exist and the input is
        // short; every later pass passes false.
        var first = RunPass(samples, firstLanguage, prompt, audioCtx, cap, shortInput, codes, reusing, cancellation);
        if (first == null) return null; // cancelled or failed
        var chosen = first;
        bool redone = false;
        if (codes.Count >= 2)
        {
            string? top = first.Shares?.TopAllowed;
            if (top != null && top != first.Language)
            {
                var second = RunPass(samples, top, prompt, audioCtx, cap, shortInput, codes, false, cancellation);
                if (second == null) return null;
                // The second pass keeps the first pass's Shares and reports the combined time of
                // both passes.
                chosen = second with { Shares = first.Shares, Ms = first.Ms + second.Ms };
                redone = true;
            }
        }

        // A prompted pass whose text the guard rejects is decoded again without
        // the prompt.
        int recovered = 0;
        bool onDeadline = false;
        if (chosen.Prompted)
        {
            switch (WhisperRules.GuardFor(chosen.Text, chosen.Capped || chosen.Stopped, allowed))
            {
                case WhisperRules.Guard.Keep:
                    break;
                case var armed:
                    // A bounded re-decode gets at most 600 ms, less what the
                    // deadline has already used up.
                    bool bounded = armed == WhisperRules.Guard.Bounded || deadlineMs != null;
                    // The budget counts from the start of Decode, not from the guard. Example:
                    // with no deadline and a Bounded verdict, remaining is GuardDeadlineMs minus
                    // time already spent, so a decode already past that mark skips the redo and is
                    // marked held.
                    int remaining = Math.Min(WhisperRules.GuardDeadlineMs, deadlineMs ?? int.MaxValue) - (int)overall.ElapsedMilliseconds;
                    if (bounded && remaining <= 0)
                    {
                        onDeadline = true;
                        if (armed == WhisperRules.Guard.Required)
                            chosen = chosen with { Text = WhisperRules.WithoutEcho(chosen.Text, allowed) };
                    }
                    else
                    {
                        // An unbounded redo, a Required verdict without a deadline, runs under the
                        // outer token alone with no extra time limit.
                        using var extra = bounded
                            ? CancellationTokenSource.CreateLinkedTokenSource(cancellation) : null;
                        extra?.CancelAfter(Math.Max(1, remaining));
                        // The redo drops the prompt and keeps the language the chosen pass
                        // reported, falling back to the first language.
                        var redo = RunPass(samples, chosen.Language ?? firstLanguage, "", audioCtx, cap,
                            shortInput, codes, false, extra?.Token ?? cancellation);
                        if (redo == null)
                        {
                            // Under a deadline a cancelled outer token ends the decode.
                            if (deadlineMs != null && cancellation.IsCancellationRequested) return null;
                            onDeadline = true;
                            if (armed == WhisperRules.Guard.Required)
                                chosen = chosen with { Text = WhisperRules.WithoutEcho(chosen.Text, allowed) };
                        }
                        else
                        {
                            // At least 1, so the marker's p2 field stays nonzero whenever a redo
                            // succeeded even if it took under a millisecond.
                            recovered = Math.Max(1, redo.Ms);
                            chosen = redo with { Shares = chosen.Shares, Prompted = false };
                        }
                    }
                    break;
            }
        }

        // No-speech gate: a short capture of two seconds or more that the pass
        // read as silence comes back empty.
        float noSpeech = chosen.Shares?.NoSpeech ?? -1f;
        string noSpeechVerdict = "-";
        string finalText = chosen.Text;
        if (shortInput && length >= WhisperRules.NoSpeechMinSamples && finalText.Length > 0 && noSpeech >= 0f)
        {
            bool heardNothing = WhisperRules.HeardNothing(noSpeech, chosen.Logprob);
            // The verdict is computed either way, but with the check off the text is kept and the
            // marker shows "-".
            if (NoSpeechCheckOn)
            {
                noSpeechVerdict = heardNothing ? "dropped" : "kept";
                if (heardNothing) finalText = "";
            }
        }

        // A mix remembers the language it settled on for the next utterance.
        string? settled = chosen.Language is { Length: > 0 } and not "auto" ? chosen.Language : null;
        if (codes.Count >= 2 && settled != null) lastLanguage = settled;

        // Example marker: "w1500 p1 840 p2 0 ns 0.1234/-0.345 kept" for a default-window pass that
        // needed no redo.
        var marker = new StringBuilder()
            .Append(CultureInfo.InvariantCulture, $"w{(audioCtx > 0 ? audioCtx : 1500)} p1 {first.Ms} p2 {recovered}");
        if (onDeadline) marker.Append(" held");
        marker.Append(" ns ").Append(noSpeech >= 0f ? noSpeech.ToString("0.0000", CultureInfo.InvariantCulture) : "-")
            .Append('/').Append(chosen.Logprob.ToString("0.000", CultureInfo.InvariantCulture))
            .Append(' ').Append(noSpeechVerdict);
        if (chosen.Stopped) marker.Append(" loop");
        else if (chosen.Capped) marker.Append(" cap");
        if (redone) marker.Append(" redo");
        if (detectMs > 0) marker.Append(CultureInfo.InvariantCulture, $" det {detectMs}");
        // A single configured code is reported even when the pass returned no language; a mix with
        // nothing settled reports null.
        return new LocalTranscript(finalText,
            settled ?? (codes.Count == 1 ? codes[0] : null), marker.ToString());
    }

    private string? DetectAmong(float[] samples, List<string> codes)
    {
        // Built fresh per call with auto language so detection can consider every code in the
        // list; a null result is what Decode reads as cancellation.
        using var processor = factory!.CreateBuilder()
            .WithThreads(threads).WithLanguage("auto").Build();
        var (language, _) = processor.DetectLanguageWithProbability(samples, codes.ToArray());
        return language;
    }

    private sealed record Pass(string Text, string? Language, double Logprob, bool Capped,
        bool Stopped, Shares? Shares, int Ms, bool Prompted);

    internal sealed record Shares(float NoSpeech, string? TopAllowed);

    /// <summary>
    /// Builds one processor per pass with greedy decoding at temperature zero and no temperature
    /// fallback, registers the native Call for its lifetime, and collects segments synchronously.
    /// Cancellation or a Whisper processing failure yields null; otherwise the segment texts are
    /// joined into one trimmed Pass.
    /// </summary>
    private Pass? RunPass(float[] samples, string language, string prompt, int audioCtx, int cap, bool single,
        List<string> allowed, bool measure, CancellationToken cancellation)
    {
        if (factory == null || cancellation.IsCancellationRequested) return null;
        var timer = Stopwatch.StartNew();
        var builder = factory.CreateBuilder()
            .WithThreads(threads)
            .WithLanguage(language)
            .WithNoContext()
            .WithGreedySamplingStrategy(g => g.WithBestOf(1))
            .WithTemperature(0f)
            .WithTemperatureInc(0f);
        // The per-segment token cap and audio context apply only to short input; zero values leave
        // library defaults.
        if (single && cap > 0) builder = builder.WithMaxTokensPerSegment(cap);
        if (audioCtx > 0) builder = builder.WithAudioContextSize(audioCtx);
        if (prompt.Length > 0) builder = builder.WithPrompt(prompt).WithCarryInitialPrompt(true);
        // Without hooks the whole input is forced into one segment.
        if (native == null) builder = builder.WithSingleSegment();
        var processor = builder.Build();
        var call = native?.Register(processor, single, prompt.Length > 0, cap, allowed, measure, threads);
        var segments = new List<SegmentData>();
        // Any segments already collected are discarded when an exception ends the pass.
        try { Collect(processor, samples, segments, cancellation).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is OperationCanceledException or WhisperProcessingException)
        {
            // A cancellation and a failed decode both surface as no pass at all.
            return null;
        }
        finally
        {
            // The processor is disposed before the Call is unregistered, so the callback can still
            // find its entry while native decoding winds down.
            processor.DisposeAsync().AsTask().GetAwaiter().GetResult();
            if (call != null) native!.Unregister(call);
        }
        // A token cancelled after the last segment arrived still discards the pass, which keeps
        // deadline handling in Decode consistent.
        if (cancellation.IsCancellationRequested) return null;
        var text = new StringBuilder();
        foreach (var segment in segments) text.Append(segment.Text);
        var tokens = segments.SelectMany(s => s.Tokens).ToList();
        int speechLimit = native?.Eot ?? MultilingualEot;
        // Only ids below the first special token are averaged, so timestamps and control tokens do
        // not skew the log-probability; with none the average is 0.
        var spoken = tokens.Where(t => t.Id < speechLimit).ToList();
        double logprob = spoken.Count > 0 ? spoken.Average(t => t.ProbabilityLog) : 0;
        // A segment that scored no language keeps the language the pass asked for.
        string? detected = segments.Select(s => s.Language)
            .FirstOrDefault(l => !string.IsNullOrEmpty(l)) ?? (language == "auto" ? null : language);
        return new Pass(text.ToString().Trim(' ', '\t', '\r', '\n'), detected, logprob,
            single && cap > 0 && tokens.Count > cap, call?.Stopped == true,
            call?.Shares, (int)timer.ElapsedMilliseconds, prompt.Length > 0);
    }

    private static async Task Collect(WhisperProcessor processor, float[] samples,
        List<SegmentData> segments, CancellationToken cancellation)
    {
        // ConfigureAwait(false) lets the blocking GetResult in RunPass wait without needing the
        // caller's synchronization context.
        await foreach (var segment in processor.ProcessAsync(samples, cancellation).ConfigureAwait(false))
            segments.Add(segment);
    }

    /// <summary>Whether the native hooks are available on this build.</summary>
    internal bool HasHooks => native != null;

    private readonly NativeWhisper? native;
    private readonly int threads;
    /// <summary>
    /// Written only after mix decodes; read by Decode to pick the first language when hooks exist.
    /// </summary>
    private string? lastLanguage;

    /// <summary>Direct access to the native whisper library behind the factory's
    /// loaded context: language and token lookups, and the per-pass state the
    /// decoding hooks find under the context pointer.</summary>
    private sealed partial class NativeWhisper
    {
        /// <summary>
        /// Keyed by the native context pointer, which is the only identifier the logits callback
        /// receives.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, Call> Calls = new();
        private static readonly FieldInfo? ParamsField =
            NativeSupport.Field(typeof(WhisperProcessor), "whisperParams");

        public sealed class Call
        {
            public required NativeWhisper Owner;
            public required nint OriginalNewSegment;
            public required bool Prompted;
            public required int MinTokens;
            public required (int Id, string Code)[] Allowed;
            public required bool Measure;
            public required int Threads;
            /// <summary>
            /// Volatile because OnLogits sets it on a native decoding thread while RunPass reads it
            /// after the decode.
            /// </summary>
            public volatile bool Stopped;
            public Shares? Shares;
        }

        private readonly nint context;
        private readonly unsafe delegate* unmanaged[Cdecl]<byte*, int> langId;
        private readonly unsafe delegate* unmanaged[Cdecl]<nint, byte*, int*, int, int> tokenize;
        private readonly unsafe delegate* unmanaged[Cdecl]<nint, nint, int*, int, int, int, int> decodeWithState;
        private readonly unsafe delegate* unmanaged[Cdecl]<nint, float*> logitsFromState;
        private readonly int sot;
        private readonly int translate;
        private readonly int vocabulary;

        public int Eot { get; }
        public bool IsMultilingual { get; }

        public static NativeWhisper? TryCreate(WhisperFactory factory)
        {
            try
            {
                // The hooks need every listed field on the library's parameter struct; if any is
                // missing the engine runs in basic mode.
                if (ParamsField == null || !HasParamsFields(ParamsField.FieldType)) return null;
                // The context the factory already holds loaded.
                var contextLazy = NativeSupport.Field(typeof(WhisperFactory), "contextLazy")?.GetValue(factory) as Lazy<nint>;
                if (contextLazy == null) return null;
                nint context = contextLazy.Value;
                nint library = NativeSupport.WhisperLibrary();
                if (context == 0 || library == 0) return null;
                var native = new NativeWhisper(context, library);
                // Where the lookups do not answer as a build should, the passes go
                // through the API's own code.
                if (native.vocabulary < 50_000 || native.translate - native.sot - 1 < 90
                    || native.Eot >= native.sot || native.LanguageId("ru") < 0 || native.LanguageId("en") < 0)
                    return null;
                return native;
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException
                or InvalidOperationException or MemberAccessException or ArgumentException or NotSupportedException)
            {
                return null;
            }
        }

        private static bool HasParamsFields(Type type) =>
            new[] { "NoTimestamps", "SuppressNonSpeechTokens", "OnNewSegment", "LogitsFilterCallback",
                    "LogitsFilterCallbackData" }
                .All(name => NativeSupport.Field(type, name) != null);

        private static byte[] Utf8z(string text)
        {
            // One extra byte stays zero, giving the null terminator native string parameters
            // expect.
            byte[] bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
            Encoding.UTF8.GetBytes(text.AsSpan(), bytes);
            return bytes;
        }

        /// <summary>
        /// The pair overload removes the entry only if it still holds this Call, so a newer
        /// registration under the same context survives.
        /// </summary>
        public void Unregister(Call call) =>
            Calls.TryRemove(new KeyValuePair<nint, Call>(context, call));

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        private static unsafe void OnLogits(nint ctx, nint state, nint tokens, int count,
            float* logits, nint userData)
        {
            try
            {
                // Calls before MinTokens tokens, empty token lists or an unregistered context
                // leave the logits untouched.
                if (!Calls.TryGetValue(ctx, out var call)
                    || count < call.MinTokens || count <= 0 || tokens == 0) return;
                // Up to 512 ids stay on the stack; longer sequences fall back to a heap array.
                Span<int> ids = count <= 512 ? stackalloc int[count] : new int[count];
                var data = (TokenData*)tokens;
                for (int i = 0; i < count; i++) ids[i] = data[i].Id;
                if (!WhisperRules.RepeatsAtEnd(ids, call.Prompted)) return;
                var native = call.Owner;
                // Every logit but end-of-text becomes negative infinity, so the greedy decoder's
                // next token is forced to end the segment.
                for (int i = 0; i < native.vocabulary; i++)
                    if (i != native.Eot) logits[i] = float.NegativeInfinity;
                call.Stopped = true;
            }
            catch
            {
                // Never let an exception unwind through the native caller.
            }
        }

        /// <summary>
        /// Field order and sizes must mirror the native struct exactly, because OnLogits indexes
        /// the token array by this struct's size.
        /// </summary>
        private struct TokenData // whisper_token_data
        {
            public int Id, Tid;
            public float P, Plog, Pt, Ptsum;
            public long T0, T1, TDtw;
            public float Vlen;
        }
    }
}
