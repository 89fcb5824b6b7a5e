using System.Text.Json.Nodes;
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
}
