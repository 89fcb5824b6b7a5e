using Selnerex.Core.Text;

namespace Selnerex.Tests.CoreText;

[TestClass]
public class TermSpellingTests
{
    // The local clean-up for a Whisper route with Russian and English, which matches the user's
    // words and the starter list by sound.
    private static string Spell(string text, params string[] words) =>
        LocalText.Polish(text, LocalSpeechRoute.Whisper, DictationMode.Clean, new TextSettings { Words = words }, []);

    [TestMethod]
    [DataRow("селнерекс работает", "Selnerex работает")]
    [DataRow("разверни это в кубернетис", "разверни это в Kubernetes")]
    // A devoiced last consonant still reads as the user's word.
    [DataRow("залей на гитхап", "залей на GitHub")]
    [DataRow("база в постгресе упала", "база в Postgres упала")]
    [DataRow("я слушаю спот и фай каждый день", "я слушаю Spotify каждый день")]
    [DataRow("отправь джейсон файл", "отправь JSON файл")]
    // A name inside a sentence never reads as an all-caps term, and plain speech stays.
    [DataRow("позвони Джейсону завтра", "позвони Джейсону завтра")]
    [DataRow("мама позвонила и сказала что приедет в субботу", "мама позвонила и сказала что приедет в субботу")]
    public void UserWordsAndTermsHeardInAnotherSpellingAreRespelled(string heard, string expected) =>
        Assert.AreEqual(expected, Spell(heard, "Selnerex", "Spotify", "GitHub"));
}
