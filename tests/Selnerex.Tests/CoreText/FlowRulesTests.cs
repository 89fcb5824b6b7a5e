using Selnerex.Core.Text;

namespace Selnerex.Tests.CoreText;

[TestClass]
public class FlowRulesTests
{
    // The local clean-up that runs the flow rules, at the start of the text.
    private static string Flow(string text) =>
        LocalText.Polish(text, LocalSpeechRoute.Whisper, DictationMode.Clean, new TextSettings(), []);

    [TestMethod]
    [DataRow("We should go to the — let's meet tomorrow.", "Let's meet tomorrow.")]
    [DataRow("I went to the — to the store.", "I went to the store.")]
    // Past six words only a repeated word says where the given-up phrase began.
    [DataRow("Yesterday I really wanted to go to the — to the store.", "Yesterday I really wanted to go to the store.")]
    [DataRow("Yesterday I really wanted to go to the — let's meet tomorrow.", "Yesterday I really wanted to go to the — let's meet tomorrow.")]
    [DataRow("Я хочу — давай лучше завтра встретимся.", "Давай лучше завтра встретимся.")]
    [DataRow("Я пошёл в… в магазин.", "Я пошёл в магазин.")]
    // A dash after a finished word, a one-word reply and a range are no false starts.
    [DataRow("Москва — столица России.", "Москва — столица России.")]
    [DataRow("Мы будем — тоже.", "Мы будем — тоже.")]
    [DataRow("From 5 — 10 people came.", "From 5 — 10 people came.")]
    public void FalseStartBeforeADashOrEllipsisGoes(string spoken, string expected) =>
        Assert.AreEqual(expected, Flow(spoken));

    [TestMethod]
    public void SpokenPunctuationBecomesMarks()
    {
        Assert.AreEqual("hello, world. Next one", Flow("hello comma world period next one"));
        Assert.AreEqual("привет, как дела?", Flow("привет запятая как дела вопросительный знак"));
    }

    [TestMethod]
    [DataRow("Ну вот, значит, мы начали работу над проектом.", "Мы начали работу над проектом.")]
    [DataRow("I think, basically, that we should go.", "I think that we should go.")]
    // A correction that runs on into another one ends cleanly, so both are taken back.
    [DataRow("Встреча в пятницу, нет, в субботу, точнее, в воскресенье, хорошо", "Встреча в воскресенье, хорошо")]
    public void FillerPhrasesAndChainedCorrectionsGo(string spoken, string expected) =>
        Assert.AreEqual(expected, Flow(spoken));

    [TestMethod]
    // A repeated word past the start of the text goes with its space, and only they go.
    public void StutteredWordGoes() =>
        Assert.AreEqual("Then I went home.", Flow("Then I I went home."));

    [TestMethod]
    public void TidyFixesSpacingAndCapitalsAfterEdits()
    {
        // The removed hesitation leaves no double space, and the sentence after the full stop
        // starts with a capital.
        Assert.AreEqual("Hello. Next step is here.", Flow("Hello. um next step is here."));
        Assert.AreEqual("So I was thinking we go.", Flow("So, um, I was thinking , like, we go."));
        Assert.AreEqual("call him (maybe) tomorrow", Flow("call him open paren um maybe close paren tomorrow"));
        // Text no rule touches keeps its spacing as it was.
        Assert.AreEqual("Hello  world", Flow("Hello  world"));
    }
}
