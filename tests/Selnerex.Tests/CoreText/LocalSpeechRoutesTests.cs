/*
 * Checks that the configured languages pick one local speech route, and that DecodeLanguages
 * returns that route's languages lowercased and in order. The list is joined with commas so that a
 * whole list compares as one string.
 */
using Selnerex.Core.Text;

namespace Selnerex.Tests.CoreText;

[TestClass]
public class LocalSpeechRoutesTests
{
    [TestMethod]
    [DataRow(new[] { "ru" }, LocalSpeechRoute.GigaAM, "ru")]
    [DataRow(new[] { "EN" }, LocalSpeechRoute.Parakeet, "en")]
    [DataRow(new[] { "ru", "en" }, LocalSpeechRoute.Whisper, "ru,en")]
    [DataRow(new[] { "ru", "ky" }, LocalSpeechRoute.Extended, "ru,ky")]
    public void RouteForTheConfiguredLanguages(string[] languages, LocalSpeechRoute route, string decoded)
    {
        Assert.AreEqual(route, LocalSpeechRoutes.For(languages));
        Assert.AreEqual(decoded, string.Join(",", LocalSpeechRoutes.DecodeLanguages(route, languages)));
    }
}
