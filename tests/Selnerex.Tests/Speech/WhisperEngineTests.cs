using Selnerex.Speech.Engines;

namespace Selnerex.Tests.Speech;

[TestClass]
public class WhisperEngineTests
{
    [TestMethod]
    public void NativeHooksMeasureTheLanguageCutTheLoopAndRedo()
    {
        var directory = Directory.CreateTempSubdirectory("selnerex-whisper-").FullName;
        try
        {
            // Logits: "a" 8, no-speech 8, the English language token 4, everything else 0. The
            // no-speech share at the start token is e^8 / (2e^8 + e^4 + 51863) = 0.0515.
            const int A = 'a', NoSpeech = 50363, English = 50259;
            TinyWhisperModel.Write(Path.Combine(directory, WhisperEngine.ModelFiles[0]),
                new Dictionary<int, float> { [A] = 1, [NoSpeech] = 1, [English] = 0.5f });
            using var engine = WhisperEngine.Open(directory, threadCount: 2);
            Assert.IsTrue(engine.HasHooks);
            var noise = new float[3 * 16_000];
            var random = new Random(1);
            for (var i = 0; i < noise.Length; i++) noise[i] = (float)(random.NextDouble() - 0.5) * 0.2f;

            var transcript = engine.Decode(noise, ["ru", "en"], ["OpenAI", "Yandex Music"], null);

            Assert.IsNotNull(transcript);
            Assert.AreEqual("en", transcript.Language, "the measured language wins over the first code");
            // The prompted pass is cut at six repeats, and the pass without the prompt at twelve.
            Assert.AreEqual(new string('a', 12), transcript.Text);
            StringAssert.Matches(transcript.Stats, new System.Text.RegularExpressions.Regex(
                @"^w512 p1 \d+ p2 [1-9]\d* ns 0\.0515/-?\d+\.\d{3} kept loop redo$"));
        }
        finally { Directory.Delete(directory, true); }
    }
}
