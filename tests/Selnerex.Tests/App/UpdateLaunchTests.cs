/*
 * Checks that the arguments from UpdateLaunch.Relaunch are read back by AfterPid and UpdatedFrom
 * and hidden by Visible. It also checks that they keep InstallRules from offering an install.
 */
using Selnerex.Install;
using Selnerex.Updates;

namespace Selnerex.Tests.App;

[TestClass]
public class UpdateLaunchTests
{
    [TestMethod]
    public void RelaunchArgumentsAreReadBackAndKeptOutOfSight()
    {
        var relaunch = UpdateLaunch.Relaunch("1.2.0", 77);
        Assert.AreEqual(77, UpdateLaunch.AfterPid(relaunch));
        Assert.AreEqual("1.2.0", UpdateLaunch.UpdatedFrom(relaunch));
        Assert.AreEqual(0, UpdateLaunch.Visible(relaunch).Length);
        // The updated copy never turns its own start into an install offer.
        var facts = new InstallFacts { ExePath = "/d/Selnerex.exe", LocalAppData = "/l", SingleFile = true, OwnBuild = 5, Args = relaunch };
        Assert.AreEqual(InstallVerdictKind.Stay, InstallRules.Decide(facts).Kind);

        // Visible drops --after, --installed-from and --updated with their values and keeps the
        // rest in order. The --updated here has no value, so the --background after it survives.
        CollectionAssert.AreEqual(new[] { "--settings", "--background" }, UpdateLaunch.Visible(
            ["--after", "12", "--settings", "--installed-from", "/d/S.exe", "--updated", "--background"]));
        // A negative, non-numeric or missing value after --after gives null, and so does --updated
        // followed by another flag.
        Assert.IsNull(UpdateLaunch.AfterPid(["--after", "-3"]));
        Assert.IsNull(UpdateLaunch.AfterPid(["--after", "12x"]));
        Assert.IsNull(UpdateLaunch.AfterPid(["--after"]));
        Assert.IsNull(UpdateLaunch.UpdatedFrom(["--updated", "--background"]));
    }
}
