using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Selnerex.Speech;
using Selnerex.Tests.Speech;
using Selnerex.Updates;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class AppHostTests
{
    /// `--selftest FILE` as Program runs it: the checks that need no Windows pass; the update key
    /// is not stamped in this build, so that check fails and the update note says why.
    [TestMethod]
    public void SelfTestReportsWhatRunsHere()
    {
        var report = Path.Combine(Path.GetTempPath(), "selnerex-selftest-" + Guid.NewGuid().ToString("N") + ".json");
        var code = SelfTest.Run(report);
        var checks = JsonNode.Parse(File.ReadAllText(report))!.AsObject();
        File.Delete(report);
        foreach (var name in new[] { "settingsRoundTrip", "interfaceLanguage", "history", "roles", "updateRoles",
                     "modelRoles", "holdMachine", "instructionRule", "webBundle", "sounds" })
            Assert.IsTrue((bool)checks[name]!, name);
        Assert.IsFalse((bool)checks["updateKey"]!);
        Assert.IsFalse((bool)checks["updates"]!["configured"]!);
        Assert.IsFalse((bool)checks["ok"]!);
        Assert.AreEqual(1, code);
    }

    /// The build stamps the version and build that the installer and the update engine read; no
    /// update key is stamped by default, so updates stay unconfigured.
    [TestMethod]
    public void StaticsReadTheBuildStamp()
    {
        Assert.IsTrue(UpdateFeed.IsVersion(AppHost.Version()));
        Assert.IsTrue(long.TryParse(AppHost.Metadata("SelnerexBuild"), out _));
        Assert.IsNull(AppHost.Metadata("SelnerexUpdateKey"));
        Assert.IsFalse(AppHost.IsSingleFile());
    }

    /// The app's join to local speech: the model the chosen languages resolve to is prepared, so a
    /// press finds it ready rather than ending in "noModel".
    [TestMethod]
    public async Task TheModelTheLanguagesResolveToIsMadeReady()
    {
        var root = Directory.CreateTempSubdirectory("selnerex-prepare-").FullName;
        try
        {
            byte[] body = [1];
            var catalog = new ModelCatalog(root, [new SpeechModel("ru", "ru", "test/ru", "1",
                [new ModelFile("m.bin", 1, Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant())])]);
            var directory = catalog.DirectoryOf(catalog["ru"]!);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "m.bin"), body);
            await using var downloads = new ModelDownloads();
            await using var speech = new LocalSpeech(catalog, downloads, (_, _) => new CountingEngine(), _ => true, keepsEngines: false);

            AppHost.PrepareSpeech(speech, ["ru"]);
            for (var waited = 0; speech.Status != "ru:ready" && waited < 10_000; waited += 20) await Task.Delay(20);
            Assert.AreEqual("ru:ready", speech.Status);
        }
        finally { Directory.Delete(root, true); }
    }
}
