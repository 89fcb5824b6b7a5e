/*
 * Checks three audio helpers on synthetic 440 Hz tones: Mic.Resample changing the sample rate,
 * CapturedClip.Wav packing samples as 16-bit PCM, and Speech.HasSpeech judging a clip by loudness
 * and length. Every expected length and level follows from the sample counts and amplitudes passed
 * to Tone.
 */
using Selnerex.Audio;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class AudioTests
{
    /// <summary>
    /// A sine at 440 Hz sampled at rate, peaking at amplitude, so a resampled copy should keep
    /// roughly that peak.
    /// </summary>
    private static float[] Tone(int samples, float amplitude, int rate = Mic.Rate) =>
        [.. Enumerable.Range(0, samples).Select(i => amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / rate))];

    [TestMethod]
    public void ResampleKeepsTheDurationAndTheTone()
    {
        var input = Tone(48000, 0.5f, 48000);
        var output = Mic.Resample(input, 48000, Mic.Rate);
        // One second at 48 kHz should become one second at Mic.Rate, 16000 samples; the 64-sample
        // tolerance allows for the filter's edges.
        Assert.AreEqual(16000, output.Length, 64);
        // Past the filter's start-up the 440 Hz tone keeps its level.
        Assert.AreEqual(0.5, output.Skip(1000).Take(10000).Max(), 0.05);
        // When the rates match, Resample hands back the very same array rather than a copy.
        Assert.AreSame(input, Mic.Resample(input, 48000, 48000));
    }

    [TestMethod]
    public void WavIsSixteenBitMonoAtSixteenKilohertz()
    {
        var wav = new CapturedClip([0f, 0.5f, -1f, 1.2f], 0.00025, false, "Mic").Wav();
        // Four samples at two bytes each follow the 44-byte header, and the RIFF size at offset 4
        // counts all bytes after its own first eight, hence 36 + 8.
        Assert.AreEqual(44 + 8, wav.Length);
        Assert.AreEqual("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.AreEqual(36 + 8, BitConverter.ToInt32(wav, 4));
        Assert.AreEqual((short)1, BitConverter.ToInt16(wav, 22));
        Assert.AreEqual(16000, BitConverter.ToInt32(wav, 24));
        Assert.AreEqual("data", System.Text.Encoding.ASCII.GetString(wav, 36, 4));
        // Samples scale by 32767 and are held to ±1: 0.5 gives 16383.5, stored as 16383; -1 gives
        // -32767, not -32768; 1.2 is clamped to 32767.
        CollectionAssert.AreEqual(new short[] { 0, 16383, -32767, 32767 },
            Enumerable.Range(0, 4).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray());
    }

    [TestMethod]
    public void SpeechIsARunOfFramesAboveTheQuietFloor()
    {
        var quiet = Tone(16000, 0.001f);
        Assert.IsFalse(Audio.Speech.HasSpeech(quiet));
        var spoken = (float[])quiet.Clone();
        // 3200 samples is 200 ms at 16 kHz, set in the middle of a second of tone far below the
        // floor.
        Array.Copy(Tone(3200, 0.2f), 0, spoken, 8000, 3200);
        Assert.IsTrue(Audio.Speech.HasSpeech(spoken));
        // A click shorter than four frames is not speech, and nor is a clip under 100 ms.
        var click = (float[])quiet.Clone();
        // 640 samples is only 40 ms, too short to count even though it is loud.
        Array.Copy(Tone(640, 0.5f), 0, click, 8000, 640);
        Assert.IsFalse(Audio.Speech.HasSpeech(click));
        Assert.IsFalse(Audio.Speech.HasSpeech(Tone(1200, 0.5f)));
    }
}
