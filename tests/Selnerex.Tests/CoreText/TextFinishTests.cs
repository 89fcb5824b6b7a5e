using Selnerex.Core.Text;
using Selnerex.Dictation;

namespace Selnerex.Tests.CoreText;

[TestClass]
public class TextFinishTests
{
    private static readonly TextSettings Settings = new() { Words = ["GitHub"] };

    [TestMethod]
    // A chat drops a short message's full stop, a code editor styles it too, an unknown app is
    // left unstyled.
    [DataRow("slack.exe", "Sounds good", "chat")]
    [DataRow("Code.exe", "Sounds good", "code")]
    [DataRow("notepad.exe", "Sounds good.", null)]
    [DataRow(null, "Sounds good.", null)]
    public void DictationStylesByTheAppItLandsIn(string? app, string text, string? style)
    {
        var context = new DictationContext { BundleID = app! };
        var finished = TextFinish.Dictation(new Recognized("Sounds good.", "sounds good", TextSource.Local),
            DictationMode.Clean, context, Settings, () => []);
        Assert.AreEqual(text, finished.Text);
        Assert.AreEqual(style, finished.StyleLog);
    }

    [TestMethod]
    public async Task LocalDecodeLogsWhatTheTermAndNumberPassesDid()
    {
        var result = await TextFinish.LocalDecode("залей на гитхап двадцать пять файлов", "ru", LocalSpeechRoute.Whisper,
            DictationMode.Clean, new DictationContext(), Settings, []);
        Assert.AreEqual("залей на GitHub 25 файлов", result.Text);
        Assert.AreEqual("terms (devoice 1)", result.TermsLog);
        StringAssert.StartsWith(result.NumbersLog, "numbers (number 1; ");
        // Nothing respelled or rewritten leaves no log.
        var plain = await TextFinish.LocalDecode("привет", "ru", LocalSpeechRoute.Whisper,
            DictationMode.Clean, new DictationContext(), Settings, []);
        Assert.IsNull(plain.TermsLog);
        Assert.IsNull(plain.NumbersLog);
        // In a code editor the code pass logs its case command, with "кейз" said as well as "кейс".
        var editor = new DictationContext { BundleID = "Code.exe", IsEditable = true, Multiline = true };
        var code = await TextFinish.LocalDecode("кэмелкейз user name", "ru", LocalSpeechRoute.Whisper,
            DictationMode.Clean, editor, Settings, [], CodeScope.Make(editor, DictationMode.Clean, false));
        Assert.AreEqual(("userName", "camel 1"), (code.Text, code.CodeLog));
    }

    [TestMethod]
    // The app's settings become TextSettings as a dictation finishes them: a spoken trigger that
    // is the whole dictation expands alone, and one on its own line, or after a finished sentence,
    // expands beside text whose replacements apply.
    public void SpokenSnippetsExpandAndReplacementsApply()
    {
        var settings = TextSteps.Settings(new Selnerex.Model.Settings
        {
            Snippets = [new("my address", "221B Baker Street")],
            Replacements = [new("teh", "the")],
        });
        var context = TextSteps.Context(Selnerex.Insert.DictationContext.Empty);
        var whole = TextFinish.Dictation(new Recognized("My address.", "my address", TextSource.Local),
            DictationMode.Clean, context, settings);
        Assert.AreEqual(("221B Baker Street", "whole"), (whole.Text, whole.SnippetLog));
        var mixed = TextFinish.Dictation(new Recognized("Teh office is at\nmy address", "teh office is at my address",
            TextSource.Local), DictationMode.Clean, context, settings);
        Assert.AreEqual(("The office is at\n221B Baker Street", "1 in the text"), (mixed.Text, mixed.SnippetLog));
        var after = TextFinish.Dictation(new Recognized("Sure, thanks. My address.", "sure thanks my address",
            TextSource.Local), DictationMode.Clean, context, settings);
        Assert.AreEqual(("Sure, thanks. 221B Baker Street", "1 in the text"), (after.Text, after.SnippetLog));
    }

    [TestMethod]
    // Joined at the caret, a dictation's full stop before a lowercase word goes, and a space parts
    // the two.
    public void InsertionJoinsTheDictationToTheTextAtTheCaret() =>
        Assert.AreEqual(("big ", false), TextFinish.Insertion("big.", null,
            new DictationContext { Before = "I went to the ", After = "store", IsEditable = true }, true));
}
