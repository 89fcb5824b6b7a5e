namespace Selnerex.Core.Text;

// The clean-up the audio path applies before transcribing. A phone's level can change from one
// moment to the next, so one gain for the whole clip is applied, with the inter-word gaps kept
// at the recording's own level, rather than per-frame loudness normalisation, which would also
// lift room noise.
public static class SpeechPrep
{
    public const double Frame = 0.02;
    internal const float DigitalSilence = 1e-5f; // only what is not in the file at all
    /// <summary>
    /// 24 dB as a factor, about 15.85, which keeps it in step with MaxGainDb.
    /// </summary>
    internal static readonly float MaxGain = (float)Math.Pow(10.0, MaxGainDb / 20.0);
    private static float Max(float x, float y) => y >= x ? y : x;
    private static float Min(float x, float y) => y < x ? y : x;
    public const double FloorPercentile = 0.05;
    public const float NoiseFactor = 3f;      // speech is this much above the noise floor
    public const float MinRMS = 0.0015f;      // .. and at least this much in absolute terms
    public const float QuietShare = 0.10f;    // .. or this share of the typical speech level, if lower
    public const float GapFactor = 2f;
    public const float GapShare = 0.01f;
    public const double LeadMargin = 0.20;    // keep this much before the first word
    public const double TailMargin = 0.30;
    public const double MaxPause = 1.20;      // a longer internal pause is cut
    public const double PauseMargin = 0.20;
    public const double Crossfade = 0.01;     // 10 ms
    public const float TargetRMS = 0.10f;
    public const float MaxGainDb = 24f;
    public const float PeakCeiling = 0.98f;
    public const double MinDuration = 0.30;

    /// <summary>
    /// Speech must clear three times the noise floor or the minimum, whichever is higher.
    /// </summary>
    public static bool IsSpeechFrame(float rms, float floor, float minimum = MinRMS) =>
        rms > Max(floor * NoiseFactor, minimum);

    /// <summary>
    /// This lowers the absolute bar for quiet recordings. A typical level of 0.01 gives a minimum
    /// of 0.001 instead of 0.0015.
    /// </summary>
    public static float Minimum(float typical) => Min(MinRMS, typical * QuietShare);

    // The prepared samples, the gain applied, the time removed, and where the speech lies in
    // the prepared samples.
    public sealed record Result(float[] Samples, float GainDb, int RemovedMs,
                                int SpeechStart, int SpeechEnd)
    {
        // Equal when the samples are, not only when they are the same array.
        public bool Equals(Result? other) =>
            other is not null && GainDb.Equals(other.GainDb) && RemovedMs == other.RemovedMs &&
            SpeechStart == other.SpeechStart && SpeechEnd == other.SpeechEnd &&
            Samples.AsSpan().SequenceEqual((ReadOnlySpan<float>)other.Samples);

        /// <summary>
        /// Only the length is hashed, so records that are equal by content always hash alike.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(Samples.Length, GainDb, RemovedMs, SpeechStart, SpeechEnd);
    }

    public static Result Prepare(float[] pcm, double sampleRate = 16000)
    {
        int count = pcm.Length;
        // Too short to measure — let the model have it exactly as given.
        var identity = new Result(pcm, 0f, 0, 0, count);
        // At 16 kHz, anything under 4800 samples is returned as given.
        if (sampleRate < 1000 || count < MinDuration * sampleRate) return identity;

        int frameLength = Samples(Frame, sampleRate);
        int frameCount = count / frameLength;
        // At 16 kHz a frame is 320 samples. 5000 samples make 15 frames plus 200, which becomes a
        // 16th frame; a remainder under 160 is folded into the last frame by End.
        if (count - frameCount * frameLength >= frameLength / 2) frameCount++; // partial tail counts whole

        var rms = new float[frameCount];
        int Start(int i) => i * frameLength;
        int End(int i) => i == frameCount - 1 ? count : (i + 1) * frameLength;
        var peak = new float[frameCount];
        for (int i = 0; i < frameCount; i++)
        {
            (float sq, float pk) = Measure(pcm, Start(i), End(i));
            if (!float.IsFinite(sq)) return identity; // only non-finite samples get here
            rms[i] = MathF.Sqrt(sq / (End(i) - Start(i)));
            peak[i] = pk;
        }

        // ── the loudness that carries the words ──────────────────────────────────────
        float[] active = rms.Where(r => r >= DigitalSilence).ToArray();
        // Frames of digital silence are left out of the statistics, so padding cannot drag the
        // floor down. A clip with nothing else comes back unchanged.
        if (active.Length == 0) return identity;
        Array.Sort(active);
        // This is the fifth-percentile active frame; with 200 active frames it is index 9.
        float floor = active[(int)((active.Length - 1) * FloorPercentile)];
        int quiet = 0;
        while (quiet < active.Length && active[quiet] <= floor * NoiseFactor) quiet++;
        // The array is sorted ascending, so the frames at or below three times the floor form a
        // prefix, and the rest carry the words.
        int carrying = active.Length - quiet;
        // The median of the carrying frames.
        float typical = carrying == 0 ? 0 : active[quiet + carrying / 2];
        // With no carrying frame, no frame can pass IsSpeechFrame, so the clip is returned
        // unchanged below.
        float lowest = carrying == 0 ? MinRMS : Minimum(typical);
        bool Speech(int i) => IsSpeechFrame(rms[i], floor, lowest);

        // ── the span between the first and last word ─────────────────────────────────
        int start = -1;
        for (int i = 0; i < frameCount; i++) if (Speech(i)) { start = i; break; }
        if (start < 0) return identity; // nothing speech-like — leave it to the model
        int end = start;
        // This always finds a frame, because start itself is speech, so end >= start.
        for (int i = frameCount - 1; i >= 0; i--) if (Speech(i)) { end = i; break; }

        // ── the lead, the tail, and any pause longer than the model needs ────────────
        int fade = Samples(Crossfade, sampleRate);
        // At 16 kHz this is 3200 + 80 = 3280 samples kept at each side of a cut; the extra half
        // fade covers the crossfade overlap.
        int keepBefore = Samples(LeadMargin, sampleRate) + fade / 2;
        int longest = Samples(MaxPause, sampleRate);
        var pieces = new List<(int start, int end)>();
        int cursor = Math.Max(0, Start(start) - Samples(LeadMargin, sampleRate));
        double energy = 0; int voiced = 0;
        int at = start;
        while (at <= end)
        {
            if (Speech(at))
            {
                int length = End(at) - Start(at);
                // Only speech frames, weighted by their length, feed the gain, so pauses and noise
                // do not lower the measured level.
                energy += (double)(rms[at] * rms[at]) * length;
                voiced += length;
                at++;
                continue;
            }
            // The search below stops at end at the latest, since here at is below end and end is
            // speech.
            int resume = at + 1;
            while (!Speech(resume)) resume++;
            // Only pauses over 19200 samples at 16 kHz are cut. That exceeds twice keepBefore, so
            // a cut never runs backwards. A 2 s pause keeps 3280 samples at each side and drops
            // 25440.
            if (Start(resume) - Start(at) > longest)
            {
                pieces.Add((cursor, Start(at) + keepBefore));
                cursor = Start(resume) - keepBefore;
            }
            at = resume;
        }
        pieces.Add((cursor, Math.Min(count, End(end) + Samples(TailMargin, sampleRate))));
        // A gap counts as quiet up to twice the floor or 1% of the typical level, whichever is
        // higher.
        pieces = KeepingLoudGaps(pieces, pcm, count, Max(floor * 2, typical * GapShare));

        // ── one gain, and the span it has to confine itself to ────────────────────────
        float spanPeak = 0f;
        // Peaks are taken per frame, so a frame that is only partly kept still counts in full.
        foreach ((int lo, int hi) in pieces)
            for (int i = FrameOf(lo); i <= FrameOf(hi - 1); i++) spanPeak = Max(spanPeak, peak[i]);
        float carriedRMS = (float)Math.Sqrt(energy / voiced);
        // The gain is never below 1 here: a level of 0.02 gives 5, and one of 0.005 is held at
        // about 15.85.
        float gain = Min(MaxGain, Max(1f, TargetRMS / carriedRMS));
        // This cap can take the gain below 1. A peak of 0.5 with gain 5 reaches 2.5, so the gain
        // becomes 1.96.
        if (spanPeak * gain > PeakCeiling) gain = PeakCeiling / spanPeak;

        int speechStart = Start(start), speechEnd = End(end);
        // When nothing is cut and no gain applies, the input array itself is returned.
        if (pieces.Count == 1 && pieces[0] == (0, count) && gain == 1f)
            return new Result(pcm, 0f, 0, speechStart, speechEnd); // nothing to change

        // An edge fades only where audio beyond it was removed, so an untouched edge keeps its
        // samples.
        float[] output = Render(pcm, pieces, gain, fade, pieces[0].start > 0, pieces[^1].end < count);
        // SpeechStart is an offset into the first piece. SpeechEnd is counted back from the
        // output's end through the last piece.
        return new Result(
            output,
            20f * MathF.Log10(gain),
            (int)Math.Round((count - output.Length) * 1000.0 / sampleRate, MidpointRounding.AwayFromZero),
            speechStart - pieces[0].start,
            output.Length - (pieces[^1].end - pieces[^1].start) + (speechEnd - pieces[^1].start));

        // The clamp is needed because the last frame may also hold the remainder past frameCount *
        // frameLength.
        int FrameOf(int sample) => Math.Min(sample / frameLength, frameCount - 1);
    }

    // A gap that is not quiet is kept: neighbouring pieces merge across it, and the first and
    // last piece reach out to the clip's edges.
    private static List<(int start, int end)> KeepingLoudGaps(List<(int start, int end)> pieces,
                                                              float[] pcm, int count, float limit)
    {
        bool Quiet(int a, int b) =>
            b <= a || MathF.Sqrt(Measure(pcm, a, b).sq / (b - a)) <= limit;
        var merged = new List<(int start, int end)>();
        foreach ((int start, int end) in pieces)
        {
            if (merged.Count > 0 && !Quiet(merged[^1].end, start))
                merged[^1] = (merged[^1].start, end);
            else
                merged.Add((start, end));
        }
        if (merged.Count > 0 && !Quiet(0, merged[0].start))
            merged[0] = (0, merged[0].end);
        if (merged.Count > 0 && !Quiet(merged[^1].end, count))
            merged[^1] = (merged[^1].start, count);
        return merged;
    }

    // ── internals ──────────────────────────────────────────────────────────────────────
    private static int Samples(double seconds, double rate) =>
        Math.Max(1, (int)Math.Round(seconds * rate, MidpointRounding.AwayFromZero));

    // The energy and the peak of pcm[lo, hi), taken four samples at a time.
    private static (float sq, float peak) Measure(float[] x, int lo, int hi)
    {
        // The sums are combined in a fixed order; changing it can change float rounding and so the
        // output.
        float a = 0, b = 0, c = 0, d = 0;   // four partial sums, unrolled by hand
        float p = 0, q = 0, r = 0, s = 0;   // and four partial maxima
        int i = lo;
        for (; i + 4 <= hi; i += 4)
        {
            float w = x[i], v = x[i + 1], u = x[i + 2], t = x[i + 3];
            a += w * w; b += v * v; c += u * u; d += t * t;
            p = Max(p, MathF.Abs(w)); q = Max(q, MathF.Abs(v));
            r = Max(r, MathF.Abs(u)); s = Max(s, MathF.Abs(t));
        }
        for (; i < hi; i++) { float w = x[i]; a += w * w; p = Max(p, MathF.Abs(w)); }
        return (a + b + (c + d), Max(Max(p, q), Max(r, s)));
    }

    // The pieces joined with a crossfade at each cut; the clip's two ends fade only where
    // something was trimmed away.
    private static float[] Render(float[] pcm,
                                  List<(int start, int end)> pieces,
                                  float gain, int fade, bool fadeIn, bool fadeOut)
    {
        // Each join overlaps fade samples: pieces of 8000 and 6000 with a fade of 160 give 13840.
        int joined = pieces.Sum(p => p.end - p.start) - fade * (pieces.Count - 1);
        var result = new float[Math.Max(0, joined)];
        int cursor = 0;
        for (int n = 0; n < pieces.Count; n++)
        {
            var (start, end) = pieces[n];
            if (n > 0)
            {
                // The previous piece's last fade samples are mixed with this piece's first fade
                // samples, so every piece after the first needs at least fade samples.
                var tail = cursor - fade;
                for (int i = 0; i < fade; i++)
                {
                    // w runs from 0.5/fade to 1 - 0.5/fade and is never exactly 0 or 1.
                    float w = (i + 0.5f) / fade; // this one's lead ramping in over the previous tail
                    result[tail + i] = result[tail + i] * (1 - w) + pcm[start + i] * gain * w;
                }
                start += fade;
            }
            int length = end - start;
            for (int i = 0; i < length; i++) result[cursor + i] = pcm[start + i] * gain;
            cursor += length;
        }
        if (fadeIn) for (int i = 0; i < Math.Min(fade, cursor); i++) result[i] *= (i + 0.5f) / fade;
        if (fadeOut) for (int i = 0; i < Math.Min(fade, cursor); i++) result[cursor - 1 - i] *= (i + 0.5f) / fade;
        return cursor == result.Length ? result : result[..cursor];
    }
}
