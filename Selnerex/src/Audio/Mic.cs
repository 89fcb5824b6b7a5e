namespace Selnerex.Audio;

using System.Diagnostics;

using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

/// <summary>
/// Samples are mono at Mic.Rate, nominally between -1 and 1.
/// </summary>
public sealed record CapturedClip(float[] Samples, double Seconds, bool HasSpeech, string DeviceName)
{
    // 16-bit PCM mono WAV at 16 kHz.
    public byte[] Wav()
    {
        // The capacity is the 44-byte header plus two bytes per sample.
        using var stream = new MemoryStream(44 + (Samples.Length * 2));
        using (var writer = new BinaryWriter(stream))
        {
            var data = Samples.Length * 2;
            writer.Write("RIFF"u8);
            // This size field excludes the first 8 bytes. With 16000 samples, data is 32000 and
            // the field is 32036.
            writer.Write(36 + data);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(Mic.Rate);
            // The byte rate is 16000 samples times 2 bytes. Block align (next line) is 2 bytes per
            // mono frame.
            writer.Write(32000);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(data);
            foreach (var sample in Samples)
            {
                // Out-of-range samples saturate instead of wrapping. For example, 1.2 × 32767
                // clamps to 32767.
                writer.Write((short)Math.Clamp(sample * 32767, short.MinValue, short.MaxValue));
            }

            writer.Flush();
            return stream.ToArray();
        }
    }
}

// Microphone capture: native WASAPI at the device's rate, mixed down to mono
// and resampled to 16 kHz when the recording ends.
public sealed class Mic : IDisposable
{
    // After MaxSeconds of continuous audio nothing more is kept.
    public const int Rate = 16000;
    public const double MaxSeconds = 600;

    /// <summary>
    /// The gate guards capture, device, mono, deviceRate and IsRunning, which the capture callbacks
    /// and the callers share.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Mono holds samples at the device rate, not 16 kHz. At 48 kHz, this starting capacity of
    /// 480,000 lasts 10 s before the list grows.
    /// </summary>
    private readonly List<float> mono = new(Rate * 30);

    // The device's own sample rate, read from the capture format at Begin.
    private int deviceRate = 48000;
    private WasapiCapture? capture;
    private MMDevice? device;
    private DateTime lastLevel;
    private float peak;
    private string? deviceName;

    // The last logged device choice; only changes are logged.
    private string? lastChoice;

    public bool IsRunning { get; private set; }

    public void Begin(string? deviceId)
    {
        // Measures from Begin entry to the capture actually running.
        var launch = Stopwatch.StartNew();

        // Any earlier capture is released first, so a failed Start below
        // never keeps a previous device's capture resources.
        Release(Detach(discard: true));
        MMDevice? device;
        MicChoice.Choice choice;
        using (var enumerator = new MMDeviceEnumerator())
        {
            device = WasapiEndpoints.Open(enumerator, deviceId, out choice);
        }

        // Only changes are worth a line: this runs once per press.
        var described = MicChoice.Describe(choice);
        if (described != this.lastChoice)
        {
            this.lastChoice = described;
            AppLog.Write($"Mic: {described}");
        }

        // The choice was already logged, so a missing device still leaves a log line before the
        // throw.
        if (device == null)
        {
            throw new InvalidOperationException("no capture device");
        }

        WasapiCapture capture;
        string name;
        try
        {
            name = device.FriendlyName; // outside the capture lock: a one-off COM property read
            // The capture is event-driven with a 20 ms buffer.
            capture = new WasapiCapture(device, true, 20) { ShareMode = AudioClientShareMode.Shared };
        }
        catch (Exception)
        {
            // Nothing owns the opened device yet, so it is released here before rethrowing.
            device.Dispose();
            throw;
        }

        // Both handlers are attached before StartRecording, so no buffer arrives unhandled.
        capture.DataAvailable += OnData;
        capture.RecordingStopped += OnStopped;
        lock (gate)
        {
            mono.Clear();
            this.device = device;
            this.capture = capture;
            deviceName = name;
            // The actual capture rate drives both the length cap and the resampling in EndAsync.
            deviceRate = capture.WaveFormat.SampleRate;
            IsRunning = true;
        }

        try
        {
            capture.StartRecording();
        }
        catch (Exception)
        {
            // Detach clears the fields and IsRunning, and Release unhooks the handlers. The caller
            // still receives the exception.
            Release(Detach(discard: true));
            throw;
        }

        AppLog.Write($"Mic: begin {launch.ElapsedMilliseconds} ms");
    }

    public string? DeviceName => deviceName;

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception == null)
        {
            return; // a clean StopRecording, not news
        }

        // A stop we didn't ask for (the device vanished mid-press) is logged,
        // but only when it is the stream we are still using: Release runs
        // Stop on a detached one.
        bool ours;
        lock (gate)
        {
            // The comparison runs under the gate because Begin and Detach swap capture.
            ours = sender == capture;
        }

        if (ours)
        {
            AppLog.Write($"Mic: the capture stopped ({e.Exception.GetType().Name})");
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        float maxAmplitude = 0;
        lock (gate)
        {
            // A buffer still draining from a device already detached is not
            // appended.
            if (capture == null || sender != capture)
            {
                return;
            }

            var format = capture.WaveFormat;
            var channels = format.Channels;

            // Bounded by 600 s of input before each append, so a forgotten
            // hold cannot grow the capture buffer without end.
            if (mono.Count > deviceRate * MaxSeconds)
            {
                return;
            }

            // Shared-mode capture is usually 32-bit float (plain WaveFormat or
            // WaveFormatExtensible with KSDATAFORMAT_SUBTYPE_IEEE_FLOAT).
            // Reading those bytes as integer PCM garbles the recording.
            if (format.Encoding == WaveFormatEncoding.IeeeFloat ||
                (format is WaveFormatExtensible extensible && extensible.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT))
            {
                // A trailing partial frame is dropped. For example, 3840 bytes of stereo float is
                // 480 frames, which is 10 ms at 48 kHz.
                var frames = e.BytesRecorded / (4 * channels);
                for (var frame = 0; frame < frames; frame++)
                {
                    float sum = 0;
                    for (var channel = 0; channel < channels; channel++)
                    {
                        sum += BitConverter.ToSingle(e.Buffer, (((frame * channels) + channel) * 4));
                    }

                    // Averaging the channels keeps the mono value inside the channels' own range.
                    var value = sum / channels;
                    mono.Add(value);
                    maxAmplitude = Math.Max(maxAmplitude, Math.Abs(value));
                }
            }
            else if (format.BitsPerSample == 16)
            {
                var frames = e.BytesRecorded / (2 * channels);
                for (var frame = 0; frame < frames; frame++)
                {
                    float sum = 0;
                    for (var channel = 0; channel < channels; channel++)
                    {
                        // Dividing by 32768 maps -32768..32767 onto -1 up to just under 1.
                        sum += BitConverter.ToInt16(e.Buffer, (((frame * channels) + channel) * 2)) / 32768f;
                    }

                    var value = sum / channels;
                    mono.Add(value);
                    maxAmplitude = Math.Max(maxAmplitude, Math.Abs(value));
                }
            }
            else if (format.BitsPerSample == 32)
            {
                var frames = e.BytesRecorded / (4 * channels);
                for (var frame = 0; frame < frames; frame++)
                {
                    float sum = 0;
                    for (var channel = 0; channel < channels; channel++)
                    {
                        sum += BitConverter.ToInt32(e.Buffer, (((frame * channels) + channel) * 4)) / 2147483648f;
                    }

                    var value = sum / channels;
                    mono.Add(value);
                    maxAmplitude = Math.Max(maxAmplitude, Math.Abs(value));
                }
            }
        }

        // Peak accumulates across buffers until the next report and is reset after each one.
        peak = Math.Max(peak, maxAmplitude);
        var now = DateTime.UtcNow;
        if ((now - lastLevel).TotalMilliseconds < 33)
        {
            return;
        }

        lastLevel = now;
        // The square root lifts quiet input. For example, peak 0.25 gives sqrt 0.5, times 1.4 is
        // 0.7. Any peak from about 0.51 upward reports 1.
        var level = Math.Clamp((float)Math.Sqrt(peak) * 1.4f, 0f, 1f);
        peak = 0;
        // The event is raised after the gate is released, on the thread that delivered the buffer.
        Level?.Invoke(level);
    }

    // Peak level (0-1) of the last ~33 ms.
    public event Action<float>? Level;

    // Waits out the post-roll so the last words survive the key-up, then
    // stops the capture and returns the clip resampled to 16 kHz, or nothing
    // when no audio arrived.
    public async Task<CapturedClip?> EndAsync(int postRollMs)
    {
        // EndAsync returns null when nothing is recording, for example after Cancel.
        if (!IsRunning)
        {
            return null;
        }

        if (postRollMs > 0)
        {
            // The capture keeps running during the delay, so samples keep arriving.
            await Task.Delay(postRollMs);
        }

        float[] raw;
        int rate;
        Detached old;
        lock (gate)
        {
            // The samples are copied before DetachLocked clears mono.
            raw = mono.ToArray();
            rate = deviceRate;

            // Detach under the lock so a later Begin cannot stack a second handler pair on OnData.
            old = DetachLocked(discard: true);
        }

        Release(old);

        if (raw.Length == 0)
        {
            return null;
        }

        // Resampling runs on a pool thread. A 600 s clip at 48 kHz is 28.8 million input samples.
        var samples = await Task.Run(() => Resample(raw, rate, Rate));
        // Seconds comes from the 16 kHz output. For example, 48000 samples is 3 s.
        var seconds = samples.Length / (double)Rate;
        return new CapturedClip(samples, seconds, Speech.HasSpeech(samples), deviceName!);
    }

    public void Cancel() => Release(Detach(discard: true));

    private Detached Detach(bool discard)
    {
        lock (gate)
        {
            return DetachLocked(discard);
        }
    }

    // Caller holds gate: clears fields and leaves the old pair for Release on a pool thread.
    private Detached DetachLocked(bool discard)
    {
        var old = new Detached(capture, device);
        capture = null;
        device = null;
        IsRunning = false;
        if (discard)
        {
            // Drops the captured samples as well.
            mono.Clear();
        }

        return old;
    }

    private readonly record struct Detached(WasapiCapture? Capture, MMDevice? Device);

    private void Release(Detached old)
    {
        if (old.Capture == null && old.Device == null)
        {
            return;
        }

        if (old.Capture != null)
        {
            // The handlers are unhooked on the caller's thread. The sender check in OnData covers
            // buffers already in flight.
            old.Capture.DataAvailable -= OnData;
            old.Capture.RecordingStopped -= OnStopped;
        }

        // Teardown runs on a pool thread in a fixed order: stop, dispose the capture, then the
        // device. The caller never waits on it.
        _ = Task.Run(() =>
        {
            try { old.Capture?.StopRecording(); } catch (Exception) { }
            try { old.Capture?.Dispose(); } catch (Exception exception) { AppLog.Write($"Mic: release failed ({exception.GetType().Name})"); }
            try { old.Device?.Dispose(); } catch (Exception) { }
        });
    }

    // Converts between sample rates with NAudio's WDL resampler, in blocks
    // of up to 4096 output frames.
    public static float[] Resample(float[] input, int from, int to)
    {
        if (from == to)
        {
            // When the rates match, the input array itself is returned, not a copy.
            return input;
        }

        var resampler = new WdlResampler();
        resampler.SetMode(true, 2, false, 64, 32);
        resampler.SetFilterParms(0.693f, 0.707f);
        // In feed mode, the count passed to ResamplePrepare is in input samples, so each pass
        // takes up to 4096 of them.
        resampler.SetFeedMode(true);
        resampler.SetRates(from, to);

        // The long multiply avoids int overflow. 28.8 million × 16000 is far past int.MaxValue.
        // For example, 48000 samples from 48 kHz to 16 kHz gives 16000, plus 64 spare.
        var output = new List<float>(((int)((long)input.Length * to / from)) + 64);
        var position = 0;
        // The block holds 16384 outputs, which allows 4096 inputs at up to a fourfold upsampling.
        var block = new float[16384];
        while (position < input.Length)
        {
            var wanted = Math.Min(4096, input.Length - position);
            var requested = resampler.ResamplePrepare(wanted, 1, out var destination, out var offset);
            Array.Copy(input, position, destination, offset, requested);
            var produced = resampler.ResampleOut(block, 0, requested, block.Length, 1);
            for (var index = 0; index < produced; index++)
            {
                output.Add(block[index]);
            }

            // The position advances by what the resampler took, not by what was wanted.
            position += requested;
        }

        return [.. output];
    }

    /// <summary>
    /// Dispose drops any samples captured so far.
    /// </summary>
    public void Dispose() => Cancel();
}

public static class Speech
{
    // The lowest frame RMS that can count as speech.
    public const float MinRms = 0.004f;

    // Coarse: a handful of consecutive 20 ms frames above a threshold set
    // from the clip's own quieter frames, never below MinRms, so a quiet
    // hiss does not pose as speech.
    public static bool HasSpeech(float[] samples)
    {
        const int Frame = 320; // 20 ms at 16 kHz
        // A trailing partial frame is ignored.
        var frames = samples.Length / Frame;
        if (frames < 5)
        {
            return false; // under 100 ms: nothing a dictation
        }

        var levels = new float[frames];
        for (var index = 0; index < frames; index++)
        {
            double sum = 0;
            for (var offset = 0; offset < Frame; offset++)
            {
                var value = samples[(index * Frame) + offset];
                sum += value * value;
            }

            levels[index] = (float)Math.Sqrt(sum / Frame);
        }

        var sorted = levels.Order().ToArray();
        // The floor is the 15th-percentile frame level. Floor 0.002 gives a threshold of 0.0064.
        // Floor 0.001 gives 0.0032, which is raised to MinRms.
        var floor = sorted[(int)(sorted.Length * 0.15)];
        var threshold = Math.Max(MinRms, floor * 3.2f);
        var run = 0;
        var best = 0;
        foreach (var level in levels)
        {
            // Any frame at or below the threshold resets the run.
            run = level > threshold ? run + 1 : 0;
            best = Math.Max(best, run);
        }

        return best >= 4; // 80 ms of consecutive speech-level frames
    }
}
