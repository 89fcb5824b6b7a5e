/*
 * Drives DictationSteps.Text with a stub local recognizer and, where needed, a stub cloud, then
 * checks the Recognition it returns: the finished text, the raw transcript, the source, the route
 * and the failure code. Run builds the steps with no cloud, so every test that goes through Run
 * must end on the local path. The edit test builds its own steps around Cloud to see what a cloud
 * edit sends and when it is refused.
 */
using System.Diagnostics;
using Selnerex.Dictation;
using Selnerex.Model;
using InsertContext = Selnerex.Insert.DictationContext;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class DictationStepsTests
{
    /// <summary>A recognizer whose model and transcript the test sets.</summary>
    private sealed class Recognizer(string? model, LocalResult? heard, string status = "ready") : ILocalRecognizer
    {
        public IReadOnlyList<string>? Languages;
        public string? ModelFor(IReadOnlyList<string> languages) => model;
        public bool IsReady(string m) => status == "ready";
        public bool IsInstalled(string m) => true;
        public string Status => model + ":" + status;
        public Task<LocalResult?> TranscribeAsync(float[] samples, string m, IReadOnlyList<string> languages,
            IReadOnlyList<string> hints, CancellationToken ct)
        {
            Languages = languages;
            return Task.FromResult(heard);
        }
        public void Prewarm(string m, IReadOnlyList<string> languages) { }
        public void CancelPrewarm() { }
    }

    /// <summary>
    /// A 220-cycle sine over 16,000 samples at amplitude 0.1. The stubs ignore the samples, so it
    /// only has to be a steady non-zero signal.
    /// </summary>
    private static readonly float[] Voice =
        [.. Enumerable.Range(0, 16000).Select(i => 0.1f * (float)Math.Sin(2 * Math.PI * 220 * i / 16000))];

    /// <summary>
    /// With edit set the mode is forced to Edit; otherwise it comes from the settings' TextMode.
    /// The first argument to Terms is the one the edit test turns off to refuse a cloud edit.
    /// </summary>
    private static Task<Recognition> Run(ILocalRecognizer local, Settings s, InsertContext? field = null, bool edit = false)
    {
        var steps = new DictationSteps(local, null!);
        var mode = edit ? Selnerex.Core.Text.DictationMode.Edit : TextSteps.Mode(s.TextMode);
        return steps.Text(Voice, 1, TextSteps.Context(field ?? InsertContext.Empty), s, TextSteps.Settings(s), mode,
            steps.Terms(true, false), false, Stopwatch.StartNew(), CancellationToken.None);
    }

    /// <summary>A cloud that answers every request with one text and keeps the request.</summary>
    private sealed class Cloud(string answer) : ICloudDictate
    {
        public CloudRequest? Sent;
        public bool IsConfigured => true;
        public void WarmUp() { }
        public Task<CloudResult> DictateAsync(CloudRequest request, CancellationToken ct = default)
        {
            Sent = request;
            return Task.FromResult(new CloudResult(answer, answer, null));
        }
    }

    [TestMethod]
    public async Task LocalSpeechIsFinishedByTheTextRules()
    {
        var s = new Settings { Languages = ["en"], Words = ["Jira"] };
        // The settings' word list turns "jira" into "Jira", and the text rules turn "twenty five"
        // into 25. Raw keeps the recognizer's words untouched.
        var local = new Recognizer("en", new LocalResult("open the jira ticket number twenty five", false, "en"));
        var r = await Run(local, s);
        Assert.AreEqual("open the Jira ticket number 25", r.Text);
        Assert.AreEqual("open the jira ticket number twenty five", r.Raw);
        Assert.AreEqual(("local", (Selnerex.Core.Text.LocalSpeechRoute?)Selnerex.Core.Text.LocalSpeechRoute.Parakeet, null),
            (r.Source, r.Route, r.Failure));
        // The language list from the settings reaches the recognizer as given.
        CollectionAssert.AreEqual(new[] { "en" }, local.Languages!.ToArray());
    }

    [TestMethod]
    public async Task NoModelOrNoSpeechEndsThePress()
    {
        var s = new Settings { Languages = ["ru"] };
        // Three cases end with noModel: a null model, a model whose status is not ready, and a
        // ready model whose transcription returns null. An empty transcript, flagged or not, or
        // one of spaces only ends with silence.
        Assert.AreEqual("noModel", (await Run(new Recognizer(null, null), s)).Failure);
        Assert.AreEqual("noModel", (await Run(new Recognizer("ru", null, status: "failed"), s)).Failure);
        Assert.AreEqual("noModel", (await Run(new Recognizer("ru", null), s)).Failure);
        Assert.AreEqual("silence", (await Run(new Recognizer("ru", new LocalResult("", true, null)), s)).Failure);
        Assert.AreEqual("silence", (await Run(new Recognizer("ru", new LocalResult("  ", false, "ru")), s)).Failure);
    }

    [TestMethod]
    public async Task AVoiceEditIsDoneLocallyOrSentWithTheSelection()
    {
        var s = new Settings { Languages = ["ru"] };
        var field = InsertContext.Empty with { AppName = "Notepad", Selection = "привет мир", Editable = true };
        var local = await Run(new Recognizer("ru", new LocalResult("удали", false, "ru")), s, field, edit: true);
        // "Delete" empties the selection here, without the cloud.
        Assert.AreEqual(("", null, "local"), (local.Text, local.Failure, local.Source));
        // A rename follows each occurrence's case; a polite word inside it is no part of the word replaced.
        var renamed = await Run(new Recognizer("ru", new LocalResult("замени, пожалуйста, кот на пёс", false, "ru")), s,
            field with { Selection = "Кот и кот" }, edit: true);
        Assert.AreEqual(("Пёс и пёс", "local"), (renamed.Text, renamed.Source));

        // This spoken instruction is not finished locally, so it goes to the cloud; the steps are
        // built here with Cloud because Run has none.
        var cloud = new Cloud("hello world");
        var steps = new DictationSteps(new Recognizer("ru", new LocalResult("переведи на английский", false, "ru")), cloud);
        var sent = await steps.Text(Voice, 1, TextSteps.Context(field), s, TextSteps.Settings(s),
            Selnerex.Core.Text.DictationMode.Edit, steps.Terms(true, false), false, Stopwatch.StartNew(), CancellationToken.None);
        Assert.AreEqual(("hello world", null, "cloud"), (sent.Text, sent.Failure, sent.Source));
        // The selection goes alone, with the spoken instruction as the transcript.
        Assert.AreEqual(("edit", "Notepad", "", "привет мир", "переведи на английский", (int?)null),
            (cloud.Sent!.Mode, cloud.Sent.AppName, cloud.Sent.Before, cloud.Sent.Selection, cloud.Sent.Transcript, cloud.Sent.BudgetMs));
        // Without consent the edit is not sent.
        var refused = await steps.Text(Voice, 1, TextSteps.Context(field), s, TextSteps.Settings(s),
            Selnerex.Core.Text.DictationMode.Edit, steps.Terms(false, false), false, Stopwatch.StartNew(), CancellationToken.None);
        // Refusal shows as the editFailed failure code rather than as empty text.
        Assert.AreEqual("editFailed", refused.Failure);
    }
}
