/*
 * Checks how LocalSpeechRoute.Resolve picks a model key from the requested languages: a catalog of
 * five one-file test models lives in a temporary folder, and installing models one at a time shows
 * installed models winning over ones still to download.
 */
using Selnerex.Speech;

namespace Selnerex.Tests.Speech;

[TestClass]
public class LocalSpeechRouteTests
{
    [TestMethod]
    public async Task ModelFollowsTheLanguagesAndWhatIsInstalled()
    {
        CollectionAssert.IsSubsetOf(new[] { "en", "ru", "extended", "mix", "full" }, ModelCatalog.Keys.ToList(),
            "the shipped catalog names every key the routes hand out");
        var root = Directory.CreateTempSubdirectory("selnerex-route-").FullName;
        try
        {
            // Keys of three letters or fewer get their own language code and the rest "mul"; each
            // model lists one file, m.bin, of size 1.
            var models = new[] { "en", "ru", "extended", "mix", "full" }
                .Select(key => new SpeechModel(key, key.Length <= 3 ? key : "mul", "test/" + key, "1", [new ModelFile("m.bin", 1, new string('0', 64))]));
            var catalog = new ModelCatalog(root, models);
            void Install(string key)
            {
                // Writes the one byte that the model's single file declares into the folder the
                // catalog assigns it.
                var directory = catalog.DirectoryOf(catalog[key]!);
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory, "m.bin"), [1]);
            }
            await using var downloads = new ModelDownloads();
            // The engine factory throws, so resolving must never open a model; the last argument
            // reports every key except "extended" as available.
            await using var speech = new LocalSpeech(catalog, downloads, (_, _) => throw new InvalidOperationException(), key => key != "extended");

            Assert.AreEqual("ru", LocalSpeechRoute.Resolve(["ru"], speech));
            Assert.AreEqual("mix", LocalSpeechRoute.Resolve(["ru", "en"], speech));
            Assert.AreEqual("mix", LocalSpeechRoute.Resolve([], speech));
            Assert.IsNull(LocalSpeechRoute.Resolve(["ru", "xx"], speech), "past Whisper's languages only the unavailable omnilingual model fits");
            Install("full");
            // Padding and upper case in " RU " still match ru.
            Assert.AreEqual("full", LocalSpeechRoute.Resolve([" RU ", "en"], speech));
            Assert.AreEqual("full", LocalSpeechRoute.Resolve(["en"], speech), "an installed model beats one still to download");
            Install("en");
            // Once en is installed, the single-language model beats the installed full one.
            Assert.AreEqual("en", LocalSpeechRoute.Resolve(["en"], speech));
        }
        finally { Directory.Delete(root, true); }
    }
}
