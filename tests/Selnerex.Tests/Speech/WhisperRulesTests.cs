/*
 * Pins the Whisper rule helpers to worked values: which glossary terms survive and how the prompt
 * is capped, how echoed prompts, cut passes and repeated tails are judged, how window, token cap
 * and silence follow clip length, and how requested languages are filtered.
 */
using Selnerex.Speech;
using Selnerex.Speech.Engines;

namespace Selnerex.Tests.Speech;

[TestClass]
public class WhisperRulesTests
{
    [TestMethod]
    public void GlossaryPromptKeepsWholeTermsWithinItsCaps()
    {
        // Of these, only OpenAI, Yandex Music (split from the first entry) and биточки. survive;
        // the lowercase duplicate, the comma entry, the four-word entry and the 49-character entry
        // are dropped.
        var hints = new[] { "OpenAI\nYandex Music", " openai ", "a, b", "one two three four", new string('x', 49), "биточки." };
        Assert.AreEqual(("", ""), Unpack(WhisperRules.Glossary(WhisperRules.GlossaryMinSamples - 1, hints, null)), "too short for a prompt");

        var (terms, prompt) = WhisperRules.Glossary(WhisperRules.GlossaryMinSamples, hints, null);
        CollectionAssert.AreEqual(new[] { "OpenAI", "Yandex Music", "биточки." }, terms);
        Assert.AreEqual("Glossary: OpenAI, Yandex Music, биточки.", prompt, "no second period after a term that ends one");

        // With the tokenizer's count, terms drop from the end until the prompt fits.
        var counted = WhisperRules.Glossary(WhisperRules.GlossaryMinSamples, hints, p => p.Length > 35 ? 65 : 10);
        // The stub counts 65 for prompts longer than 35 characters; the full 40-character prompt
        // exceeds the cap, so биточки. is dropped and the 31-character prompt counts 10 and fits.
        Assert.AreEqual("Glossary: OpenAI, Yandex Music.", counted.Prompt);
        // A count of zero for every prompt yields no terms and no prompt.
        Assert.AreEqual(("", ""), Unpack(WhisperRules.Glossary(WhisperRules.GlossaryMinSamples, hints, _ => 0)));
    }

    /// <summary>
    /// Joining the terms makes the tuple compare by value, since a List compares by reference.
    /// </summary>
    private static (string, string) Unpack((List<string> Hints, string Prompt) glossary) =>
        (string.Join("|", glossary.Hints), glossary.Prompt);

    private static readonly string[] Terms = ["OpenAI", "Yandex Music"];

    /// <summary>
    /// Rows: a translated glossary echo, a trailing echo after real text, and bare terms are all
    /// stripped; a cut pass needs the guard even with clean text; repeated phrases are bounded but
    /// kept whole.
    /// </summary>
    [DataTestMethod]
    [DataRow("Глоссарий: OpenAI, Yandex Music.", false, (int)WhisperRules.Guard.Required, "")]
    [DataRow("Hello there. Glossary: OpenAI, Yandex Music", false, (int)WhisperRules.Guard.Required, "Hello there.")]
    [DataRow("OpenAI. Yandex Music", false, (int)WhisperRules.Guard.Required, "")]
    [DataRow("I use OpenAI daily", true, (int)WhisperRules.Guard.Required, "I use OpenAI daily")]
    [DataRow("thank you. Thank you, thank you thank you", false, (int)WhisperRules.Guard.Bounded, "thank you. Thank you, thank you thank you")]
    [DataRow("I use OpenAI daily", false, (int)WhisperRules.Guard.Keep, "I use OpenAI daily")]
    public void GuardCatchesEchoedPromptsCutsAndLoops(string text, bool cut, int guard, string kept)
    {
        Assert.AreEqual((WhisperRules.Guard)guard, WhisperRules.GuardFor(text, cut, Terms));
        Assert.AreEqual(kept, WhisperRules.WithoutEcho(text, Terms));
    }

    [TestMethod]
    public void RepeatedTailIsCaughtAtTheRuleForThePass()
    {
        // Three distinct tokens lead, so only the repeated unit at the end can form a loop.
        int[] Tail(int[] unit, int times) => [7, 8, 9, .. Enumerable.Repeat(unit, times).SelectMany(u => u)];
        Assert.IsTrue(WhisperRules.RepeatsAtEnd(Tail([5], 6), prompted: true));
        Assert.IsFalse(WhisperRules.RepeatsAtEnd(Tail([5], 6), prompted: false), "a plain pass needs twelve");
        Assert.IsTrue(WhisperRules.RepeatsAtEnd(Tail([5], 12), prompted: false));
        // A five-token unit repeated ten times (50 tokens) is caught on a plain pass, but nine
        // repeats (45 tokens) are not.
        Assert.IsTrue(WhisperRules.RepeatsAtEnd(Tail([1, 2, 3, 4, 5], 10), prompted: false));
        Assert.IsFalse(WhisperRules.RepeatsAtEnd(Tail([1, 2, 3, 4, 5], 9), prompted: false));
        Assert.IsFalse(WhisperRules.RepeatsAtEnd([], prompted: true));
    }

    [TestMethod]
    public void WindowCapAndSilenceFollowTheClipLength()
    {
        // A 1 s clip gets 512 frames and a 20 s clip 1280; 24 s, 31 s and empty clips get 0.
        CollectionAssert.AreEqual(new[] { 512, 1280, 0, 0, 0 },
            new[] { 16_000, 20 * 16_000, 24 * 16_000, 31 * 16_000, 0 }.Select(WhisperRules.AudioCtxFrames).ToArray());
        // Just under one second (15,999 samples) caps at 32 tokens; ten seconds caps at 192.
        Assert.AreEqual((32, 192), (WhisperRules.TokenCap(15_999), WhisperRules.TokenCap(10 * 16_000)));
        Assert.IsTrue(WhisperRules.HeardNothing(0.95f, -0.5));
        Assert.IsFalse(WhisperRules.HeardNothing(0.95f, -0.3), "confident tokens are kept");
        Assert.IsFalse(WhisperRules.HeardNothing(-1f, -5), "no measurement is no silence");
    }

    [TestMethod]
    public void AllowedLanguagesAreWhisperCodesInArrivalOrder()
    {
        // Codes are trimmed and lowercased, the repeated ru is dropped, and en-US, xx and e1 fail
        // the Whisper filter, while the first-seen order is kept.
        var codes = WhisperRules.Languages([" RU ", "en", "ru", "en-US", "xx", "yue", "e1"], LocalSpeechRoute.WhisperCodes.Contains);
        CollectionAssert.AreEqual(new[] { "ru", "en", "yue" }, codes);
    }
}
