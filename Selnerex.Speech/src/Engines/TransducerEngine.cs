using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using SherpaOnnx;

namespace Selnerex.Speech.Engines;

/// <summary>Offline transducer recognition through sherpa-onnx, with hint lists encoded as the
/// model's own vocabulary pieces.</summary>
/// <remarks><para>
/// The English and Russian transducers share the recognizer and the text plumbing and differ in
/// their file names, feature size and hint weights. The extended model decodes greedily and has
/// no vocabulary to encode hints with.
/// </para><para>
/// Long recordings are decoded in pieces, and a piece whose hints derailed it is decoded again
/// without them. The hints go to the native side as UTF-8.
/// </para></remarks>
internal sealed class TransducerEngine : ISpeechEngine, IDisposable
{
    internal const string WordStart = "\u2581";
    private const int Rate = 16000;

    /// <summary>
    /// Only ASCII whitespace splits words, so a no-break space stays inside a word.
    /// </summary>
    private static readonly char[] AsciiWhitespace = [' ', '\t', '\n', '\x0B', '\x0C', '\r'];

    private nint recognizer;
    private readonly Vocabulary vocabulary;
    private readonly Tuning tuning;

    public bool HasDeadline => false;

    /// <summary>
    /// Paths feeds MaxActivePaths, and Score the global hotword score, which also caps each piece.
    /// TermBonus is a whole term's budget, and LengthReward is set per stream when positive.
    /// </summary>
    internal readonly record struct Tuning(int Paths, float Score, float TermBonus, float LengthReward);

    private sealed record Segment(string Text, List<string> Pieces, float[] Times);

    internal sealed class Vocabulary
    {
        public readonly Dictionary<string, int> Pieces = new(StringComparer.Ordinal);
        public bool Merges;
        public int Longest;

        public static Vocabulary? Read(string path)
        {
            var vocabulary = new Vocabulary();
            foreach (var fields in
                     from record in File.ReadLines(path, Encoding.UTF8)
                     select record.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                         into fields
                         where fields.Length >= 2 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0
                         select fields)
            {
                var token = fields[0];
                // Bracketed entries longer than two bytes are special symbols, not text pieces;
                // "<>" itself is kept.
                if (Encoding.UTF8.GetByteCount(token) > 2 && token[0] == '<' && token[^1] == '>')
                {
                    continue;
                }
                // On a duplicate token the first id wins.
                vocabulary.Pieces.TryAdd(token, int.Parse(fields[1], CultureInfo.InvariantCulture));
            }
            // An empty table makes Open throw InvalidDataException.
            if (vocabulary.Pieces.Count == 0)
            {
                return null;
            }
            var lastMulti = -1;
            var singles = new List<int>();
            foreach (var (token, id) in vocabulary.Pieces)
            {
                // A token holding an unpaired surrogate counts as zero code points: it is neither
                // single nor multi and never raises Longest.
                var counts = CodePoints(token)?.Count ?? 0;
                vocabulary.Longest = Math.Max(vocabulary.Longest, counts);
                if (counts > 1)
                {
                    lastMulti = Math.Max(lastMulti, id);
                }
                if (counts == 1)
                {
                    singles.Add(id);
                }
            }
            var after = singles.Count(id => id > lastMulti);
            // Merge-based vocabularies list most single characters after every multi-character
            // piece, so the lowest id marks the earliest merge. For example, 10 singles with 6
            // above the last multi id gives 12 > 10 and selects MergeSegment. With no multi
            // pieces, lastMulti stays -1 and any singles select merging; with no singles, Viterbi
            // is used.
            vocabulary.Merges = after * 2 > singles.Count;
            return vocabulary;
        }
    }

    private TransducerEngine(nint recognizer, Vocabulary vocabulary, Tuning tuning)
    {
        this.recognizer = recognizer;
        this.vocabulary = vocabulary;
        this.tuning = tuning;
    }

    /// <summary>Loads the transducer in <paramref name="directory"/>; throws when it is
    /// incomplete or the native library will not initialise.</summary>
    public static TransducerEngine Open(string directory, string model, int threads = 4)
    {
        if (model == "extended")
        {
            return OpenExtended(directory, threads);
        }
        var russian = model == "ru";
        if (!russian && model != "en")
        {
            throw new ArgumentException("not a transducer model", nameof(model));
        }
        var encoder = Path.Combine(directory, "encoder.int8.onnx");
        var decoder = Path.Combine(directory, russian ? "decoder.onnx" : "decoder.int8.onnx");
        var joiner = Path.Combine(directory, russian ? "joiner.onnx" : "joiner.int8.onnx");
        var tokens = Path.Combine(directory, "tokens.txt");
        foreach (var file in new[] { encoder, decoder, joiner, tokens })
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("model file missing");
            }
        }
        var vocabulary = Vocabulary.Read(tokens) ?? throw new InvalidDataException("tokens.txt");

        var tuning = russian
            ? new Tuning(2, Score: 2.5f, TermBonus: 12f, LengthReward: 0f)
            : new Tuning(2, Score: 4f, TermBonus: 10f, LengthReward: 0.5f);
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = TransducerEngine.Rate;
        config.FeatConfig.FeatureDim = russian ? 64 : 128;
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.Transducer.Encoder = NativeSupport.ForNative(encoder);
        config.ModelConfig.Transducer.Decoder = NativeSupport.ForNative(decoder);
        config.ModelConfig.Transducer.Joiner = NativeSupport.ForNative(joiner);
        config.ModelConfig.Tokens = NativeSupport.ForNative(tokens);
        config.ModelConfig.Provider = "cpu";
        // Zero or a negative thread count becomes 1.
        config.ModelConfig.NumThreads = Math.Clamp(threads, 1, 16);
        config.ModelConfig.Debug = 0;
        config.ModelConfig.ModelingUnit = "cjkchar";
        config.DecodingMethod = "modified_beam_search";
        config.MaxActivePaths = tuning.Paths;
        config.HotwordsScore = tuning.Score;
        NativeSupport.PreloadOnnxRuntime();
        var handle = TransducerEngine.Native.SherpaOnnxCreateOfflineRecognizer(ref config);
        if (handle == 0)
        {
            throw new InvalidOperationException("recognizer not created");
        }
        var engine = new TransducerEngine(handle, vocabulary, tuning);
        if (WarmUpOn)
        {
            // Warm-up failures other than running out of memory are ignored, and the engine is
            // still returned.
            try { engine.WarmUp(russian); }
            catch (Exception warmUp) when (warmUp is not OutOfMemoryException) { }
        }
        return engine;
    }

    /// <summary>Loads the extended model, which decodes greedily and takes no hints.</summary>
    private static TransducerEngine OpenExtended(string directory, int threads)
    {
        var model = Path.Combine(directory, "model.int8.onnx");
        var tokens = Path.Combine(directory, "tokens.txt");
        foreach (var file in new[] { model, tokens })
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("model file missing");
            }
        }
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = TransducerEngine.Rate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Omnilingual.Model = NativeSupport.ForNative(model);
        config.ModelConfig.Tokens = NativeSupport.ForNative(tokens);
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.NumThreads = Math.Clamp(threads, 1, 16);
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";
        NativeSupport.PreloadOnnxRuntime();
        var handle = TransducerEngine.Native.SherpaOnnxCreateOfflineRecognizer(ref config);
        if (handle == 0)
        {
            throw new InvalidOperationException("recognizer not created");
        }
        // With an empty vocabulary (Longest 0) every hint fails to segment. No hotwords are sent,
        // Derailed never runs, the warm-up probe is skipped, and a LengthReward of 0 sets no
        // stream option.
        var engine = new TransducerEngine(handle, new Vocabulary(), new Tuning(1, 0f, 0f, 0f));
        if (WarmUpOn)
        {
            try { engine.WarmUp(false); }
            catch (Exception warmUp) when (warmUp is not OutOfMemoryException) { }
        }
        return engine;
    }

    /// <summary>
    /// Warm-up runs unless the variable is exactly "0".
    /// </summary>
    static bool WarmUpOn => Environment.GetEnvironmentVariable("SDR_WARM_SHAPE") != "0";

    /// <summary>Decodes one second of faint noise, first without hints and then with a short
    /// probe list, so the first real decode does not pay for the setup.</summary>
    void WarmUp(bool russian)
    {
        var pcm = new float[TransducerEngine.Rate];
        // The fixed seed makes the warm-up input identical on every start.
        var rng = 0x2545F491u;
        for (var i = 0; i < pcm.Length; i++)
        {
            // Low-level noise rather than zeros.
            rng = rng * 1664525 + 1013904223;
            // (rng >> 8) keeps 24 bits, so each sample lies in [-0.001, 0.001).
            pcm[i] = (((rng >> 8) / 16777216f) - 0.5f) * 0.002f;
        }
        DecodeSegment(pcm, "");
        // If neither probe encodes with this vocabulary, only the plain decode runs.
        var probe = EncodeHints(vocabulary, tuning, russian ? ["привет", "спасибо"] : ["hello", "thank you"]);
        if (probe.Hotwords.Length > 0)
        {
            DecodeSegment(pcm, probe.Hotwords);
        }
    }

    const int MaxHints = 256;
    const int MaxHintBytes = 64;

    internal sealed record EncodedHints(string Hotwords, List<List<string>> Terms);

    public void Dispose()
    {
        // Exchange makes Dispose idempotent: a second call sees zero and skips the native destroy.
        var handle = Interlocked.Exchange(ref recognizer, 0);
        if (handle != 0)
        {
            TransducerEngine.Native.SherpaOnnxDestroyOfflineRecognizer(handle);
        }
    }

    public LocalTranscript? Decode(float[] samples, IReadOnlyList<string> languages,
                                   IReadOnlyList<string> hints, int? deadlineMs)
    {
        // Returns null after Dispose has zeroed the recognizer, or for empty input.
        if (recognizer == 0 || samples.Length == 0)
        {
            return null;
        }
        var encoded = EncodeHints(vocabulary, tuning, hints);
        var text = new StringBuilder();
        var offset = 0;
        while (offset < samples.Length)
        {
            var length = SegmentLength(samples, offset, samples.Length - offset);
            // The copy makes both the samples and the timestamps start at zero for this piece, as
            // Derailed and Power assume.
            var pcm = samples.AsSpan(offset, length).ToArray();
            var segment = DecodeSegment(pcm, encoded.Hotwords);
            // A failed stream drops the whole transcript, including pieces already decoded.
            if (segment is null)
            {
                return null;
            }
            // A derailed piece is replaced entirely by the decode without hints.
            if (encoded.Terms.Count > 0 && Derailed(segment.Pieces, segment.Times, encoded.Terms, pcm))
            {
                var retry = DecodeSegment(pcm, "");
                if (retry is null)
                {
                    return null;
                }
                segment = retry;
            }
            // An empty piece adds no separator, so no double spaces appear.
            if (segment.Text.Length > 0)
            {
                if (text.Length > 0)
                {
                    text.Append(' ');
                }
                text.Append(segment.Text);
            }
            offset += length;
        }
        return new LocalTranscript(text.ToString(), null, null);
    }

    private Segment? DecodeSegment(float[] pcm, string hotwords)
    {
        // The hotwords go to the native side as NUL-terminated UTF-8.
        var stream = hotwords.Length == 0
            ? TransducerEngine.Native.SherpaOnnxCreateOfflineStream(recognizer)
            : TransducerEngine.Native.SherpaOnnxCreateOfflineStreamWithHotwords(recognizer, Utf8z(hotwords));
        if (stream == 0)
        {
            return null;
        }
        using var handle = new OfflineStream(stream);
        // Skipped when LengthReward is 0, as for Russian and the extended model. The value is
        // written with an invariant decimal point.
        if (tuning.LengthReward > 0)
        {
            handle.SetOption("length_reward", tuning.LengthReward.ToString("F3", CultureInfo.InvariantCulture));
        }
        handle.AcceptWaveform(TransducerEngine.Rate, pcm);
        TransducerEngine.Native.SherpaOnnxDecodeOfflineStream(recognizer, handle.Handle);
        var result = handle.Result;
        var text = result.Text.Trim(' ', '\t', '\r', '\n');
        // Tokens as the decoder emitted them, with a leading space written as U+2581.
        var pieces = new List<string>(result.Tokens.Length);
        foreach (var token in result.Tokens)
        {
            // Pieces must use U+2581 so Derailed can compare them with the encoded term pieces.
            pieces.Add(token.Length > 0 && token[0] == ' ' ? TransducerEngine.WordStart + token[1..] : token);
        }
        // Without timestamps, Times is empty and Derailed skips its gap test.
        return new Segment(text, pieces, result.Timestamps ?? []);
    }

    static byte[] Utf8z(string text)
    {
        // The array is zero-filled, so the extra last byte is the NUL terminator.
        var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
        Encoding.UTF8.GetBytes(text.AsSpan(), bytes);
        return bytes;
    }

    /// <summary>How many samples the next decode takes.</summary>
    /// <remarks>
    /// Up to 20 seconds are decoded at once. Anything longer is cut in the middle of the quietest
    /// 30 ms frame between 12 and 18 seconds in, so a word is not cut in half unless there is no
    /// silence to cut at. The decoded pieces are joined with a single space.
    /// </remarks>
    internal static int SegmentLength(float[] pcm, int offset, int remaining)
    {
        const int Window = Rate * 20;
        // Longer input is always cut by 18 s, which leaves more than 2 s. For example, 25 s splits
        // into 12 to 18 s and a remaining 7 to 13 s, which is decoded whole.
        if (remaining <= Window)
        {
            return remaining;
        }
        const int Limit = Rate * 18;
        const int Back = Rate * 6;
        const int Frame = 480;  // 30 ms
        var best = float.MaxValue;
        var cut = Limit;
        // Frames run from 12 s to the last one ending by 18 s, which is 200 frames of 480 samples.
        // With <= the later frame wins a tie, so the cut falls between 12.015 s and 17.985 s.
        for (var at = Limit - Back; at + Frame <= Limit; at += Frame)
        {
            var energy = 0f;
            for (var i = 0; i < Frame; i++)
            {
                // offset + at + i stays below offset + 18 s, inside the buffer because more than
                // 20 s remain.
                energy += pcm[offset + at + i] * pcm[offset + at + i];
            }
            if (energy <= best)
            {
                best = energy;
                cut = at + Frame / 2;
            }
        }
        return cut;
    }

    /// <summary>Every code point of <paramref name="text"/>, or null when it holds an unpaired
    /// surrogate.</summary>
    /// <remarks>A surrogate pair is one symbol, so a length, a weight and a tokenisation do not
    /// treat its halves separately.</remarks>
    internal static List<string>? CodePoints(string text)
    {
        var points = new List<string>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
                {
                    return null;
                }
                points.Add(text.Substring(i, 2));
                i++;
                continue;
            }
            if (char.IsLowSurrogate(text[i]))
            {
                return null;
            }
            points.Add(text[i..(i + 1)]);
        }
        return points;
    }

    /// <summary>Joins adjacent symbols into vocabulary pieces, the pair whose joined piece has
    /// the lowest id first, until no adjacent pair forms a piece.</summary>
    internal static List<string> MergeSegment(Vocabulary vocabulary, List<string> symbols)
    {
        while (symbols.Count > 1)
        {
            var mergeAt = symbols.Count;
            var bestId = int.MaxValue;
            for (var i = 0; i + 1 < symbols.Count; i++)
            {
                // The lowest id is taken as the earliest merge. Single symbols are not checked
                // against the vocabulary here.
                if (vocabulary.Pieces.TryGetValue(symbols[i] + symbols[i + 1], out var id) && id < bestId)
                {
                    mergeAt = i;
                    bestId = id;
                }
            }
            if (mergeAt == symbols.Count)
            {
                break;
            }
            symbols[mergeAt] += symbols[mergeAt + 1];
            symbols.RemoveAt(mergeAt + 1);
        }
        return symbols;
    }

    /// <summary>Splits symbols into the cheapest sequence of vocabulary pieces along the whole
    /// chain, or null when no such split exists.</summary>
    internal static List<string>? ViterbiSegment(Vocabulary vocabulary, List<string> symbols)
    {
        var n = symbols.Count;
        var cost = new double[n + 1];
        var split = new int[n + 1];
        Array.Fill(cost, double.PositiveInfinity);
        cost[0] = 0;
        for (var to = 1; to <= n; to++)
        {
            var piece = "";
            // Candidates are capped at Longest code points, so a vocabulary with Longest 0 never
            // matches.
            for (var from = to - 1; from >= 0 && to - from <= vocabulary.Longest; from--)
            {
                piece = symbols[from] + piece;
                if (!double.IsInfinity(cost[from]) && vocabulary.Pieces.TryGetValue(piece, out var id))
                {
                    // Each piece costs ln(id + 10) + 2. The 10 keeps id 0 finite and positive, and
                    // the 2 penalises every extra piece. Two pieces with id 0 (2 × 4.30 = 8.61)
                    // still beat one piece with id 990 (8.91).
                    var candidate = cost[from] + Math.Log(id + 10d) + 2;
                    if (candidate < cost[to])
                    {
                        cost[to] = candidate;
                        split[to] = from;
                    }
                }
            }
        }
        if (double.IsInfinity(cost[n]))
        {
            return null;
        }
        var hint = new List<string>();
        for (var to = n; to > 0; to = split[to])
        {
            hint.Add(string.Concat(symbols.Skip(split[to]).Take(to - split[to])));
        }
        hint.Reverse();
        return hint;
    }

    /// <summary>Encodes one hint as vocabulary pieces, each word segmented on its own after a
    /// leading U+2581; empty when the hint is too long, holds '/' or ':', or does not
    /// segment.</summary>
    internal static List<string> EncodeHint(Vocabulary vocabulary, string hint)
    {
        // The limit is in UTF-8 bytes, so 64 allows 32 Cyrillic letters. ':' introduces the score
        // in each row written by EncodeHints.
        if (Encoding.UTF8.GetByteCount(hint) > MaxHintBytes || hint.IndexOfAny(['/', ':']) >= 0)
        {
            return [];
        }
        var inHint = new List<string>();
        // Each word gets its own U+2581, so no piece spans two words. A trailing '\r' from a CRLF
        // list is dropped here, and a blank hint comes back empty.
        foreach (var word in hint.Split(TransducerEngine.AsciiWhitespace, StringSplitOptions.RemoveEmptyEntries))
        {
            var symbols = CodePoints(TransducerEngine.WordStart + word);
            if (symbols is null)
            {
                return [];
            }
            var pieces = vocabulary.Merges ? MergeSegment(vocabulary, symbols) : ViterbiSegment(vocabulary, symbols);
            if (pieces is null || pieces.Count == 0)
            {
                return [];
            }
            foreach (var piece in pieces)
            {
                // MergeSegment keeps a character missing from the vocabulary as a lone symbol;
                // this check then rejects the whole hint.
                if (!vocabulary.Pieces.ContainsKey(piece))
                {
                    return [];
                }
                inHint.Add(piece);
            }
        }
        return inHint;
    }

    internal static EncodedHints EncodeHints(Vocabulary vocabulary, Tuning tuning, IReadOnlyList<string> hints)
    {
        var hotwords = new StringBuilder();
        var terms = new List<List<string>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // '\n' separates rows of the hotwords string, so a multi-line entry becomes several hints.
        foreach (var hint in hints.SelectMany(h => h.Split('\n')))
        {
            // The cap counts accepted distinct terms; rejected and duplicate hints do not use it
            // up.
            if (terms.Count >= TransducerEngine.MaxHints)
            {
                break;
            }
            var inHint = EncodeHint(vocabulary, hint);
            if (inHint.Count == 0)
            {
                continue;
            }
            var row = string.Join(' ', inHint);
            // Hints that encode to the same pieces are sent once.
            if (!seen.Add(row))
            {
                continue;
            }
            // Each piece's score is capped at Score, and a whole term's total at TermBonus. An
            // English term of 4 pieces gets min(4, 2.5) = 2.5; a Russian term of 5 pieces gets
            // min(2.5, 2.4) = 2.4.
            var per = Math.Min(tuning.Score, tuning.TermBonus / inHint.Count);
            if (hotwords.Length > 0)
            {
                hotwords.Append('\n');
            }
            hotwords.Append(row).Append(" :").Append(per.ToString("F3", CultureInfo.InvariantCulture));
            terms.Add(inHint);
        }
        return new EncodedHints(hotwords.ToString(), terms);
    }

    private static double Power(float[] pcm, float from, float to)
    {
        var begin = (int)(MathF.Max(0, from) * TransducerEngine.Rate);
        var end = Math.Min(pcm.Length, (int)(to * TransducerEngine.Rate));
        var sum = 0.0;
        for (var i = begin; i < end; i++)
        {
            sum += pcm[i] * (double)pcm[i];
        }
        // Mean squared amplitude over [from, to) seconds, clamped to the buffer; an empty or
        // reversed range gives 0.
        return end <= begin ? 0 : sum / (end - begin);
    }

    /// <summary>Whether what was emitted suggests the hints derailed the decode.</summary>
    /// <remarks>Three signatures:<list type="bullet">
    /// <item>a term is emitted whole and repeated right after itself;</item>
    /// <item>the emitted sequence ends partway through a term;</item>
    /// <item>a term's opening pieces stop before a piece that continues the word, the next
    /// emitted piece comes at least 0.8 s later, and the signal over that gap still carries at
    /// least a quarter of the segment's mean power.</item>
    /// </list></remarks>
    internal static bool Derailed(List<string> emitted, float[] times, List<List<string>> terms, float[] pcm)
    {
        var n = emitted.Count;
        var speech = -1.0;
        foreach (var term in terms)
        {
            var piece = term.Count;
            for (var start = 0; start < n; start++)
            {
                var aligned = 0;
                while (aligned < piece && start + aligned < n && emitted[start + aligned] == term[aligned])
                {
                    aligned++;
                }
                if (aligned == 0)
                {
                    continue;
                }
                var end = start + aligned;
                if (aligned == piece)
                {
                    // A whole term not repeated right after itself is ordinary, including one at
                    // the very end.
                    if (end + piece > n || !emitted.Skip(end).Take(piece).SequenceEqual(term))
                    {
                        continue;
                    }
                    return true;
                }
                if (end == n)
                {
                    return true;
                }
                // term[aligned] exists because aligned < piece here. Timestamps are used only when
                // there is exactly one per emitted piece.
                if (!term[aligned].StartsWith(TransducerEngine.WordStart, StringComparison.Ordinal) && times.Length == n &&
                    times[end] - times[end - 1] >= 0.8f)
                {
                    // Whole-segment mean power is computed once, at the first gap that qualifies.
                    speech = speech < 0 ? Power(pcm, 0, pcm.Length / (float)TransducerEngine.Rate) : speech;
                    // The gap is trimmed to start 0.25 s after the last matched piece and end 0.15
                    // s before the next, so a 0.8 s gap is measured over its middle 0.4 s.
                    if (Power(pcm, times[end - 1] + 0.25f, times[end] - 0.15f) >= 0.25 * speech)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>The native entries this engine calls, with the hotwords passed as UTF-8
    /// bytes.</summary>
    static class Native
    {
        const string Library = "sherpa-onnx-c-api";

        [DllImport(Library)]
        public static extern nint SherpaOnnxCreateOfflineRecognizer(ref OfflineRecognizerConfig config);

        [DllImport(Library)]
        public static extern void SherpaOnnxDestroyOfflineRecognizer(nint handle);

        [DllImport(Library)]
        public static extern nint SherpaOnnxCreateOfflineStream(nint handle);

        /// <summary>
        /// The hotwords cross as bytes rather than a string so their encoding does not depend on
        /// default string marshalling; the bytes must carry their own terminator.
        /// </summary>
        [DllImport(Library)]
        public static extern nint SherpaOnnxCreateOfflineStreamWithHotwords(nint handle,
            [MarshalAs(UnmanagedType.LPArray)] byte[] hotwords);

        [DllImport(Library)]
        public static extern void SherpaOnnxDecodeOfflineStream(nint handle, nint stream);
    }
}
