/*
 * Drives InstallFlow.AtLaunch and InstallFlow.Uninstall against one fake that acts as both the
 * system and the user interface and records every call as a string. Each verdict is therefore
 * checked by the exact order of its side effects. Expected paths are built under a temp folder
 * through InstallRules, so they match what the flow computes. AtLaunch answers true when another
 * copy was started to take over, false when this copy keeps running.
 */
using Selnerex.Install;

namespace Selnerex.Tests.App;

[TestClass]
public class InstallFlowTests
{
    /// <summary>
    /// Each member appends one line to Calls. The public flags set the fake's answers: Answer for
    /// the install prompt, Starts for a launch, CopyFails to throw from the copy, and Confirm for
    /// the uninstall prompt.
    /// </summary>
    sealed class Machine : IInstallSystem, IInstallUi
    {
        public readonly List<string> Calls = [];
        public bool Answer, Starts = true, CopyFails, Confirm = true;

        public void CopyVerified(string source, string destination)
        {
            if (CopyFails) throw new IOException("disk full");
            Calls.Add($"copy {source} {destination}");
        }
        public void CreateShortcut(string shortcut, string target) => Calls.Add($"shortcut {shortcut} {target}");
        public void WriteUninstallEntry(string exe, string version) => Calls.Add($"entry {exe} {version}");
        public void PointRegistrationsAt(string exe) => Calls.Add($"point {exe}");
        public bool Start(string exe, string[] args) { Calls.Add($"start {exe} {string.Join(' ', args)}"); return Starts; }
        public void SaveDeclined(IReadOnlyList<string> declined) => Calls.Add("declined " + string.Join('|', declined));
        public bool QuitRunning() { Calls.Add("quit"); return true; }
        public void RemoveRegistrations(string shortcut) => Calls.Add("remove " + shortcut);
        public bool ScheduleRemoval(string installDir) { Calls.Add("schedule " + installDir); return true; }
        public bool AskInstall(bool replacing) { Calls.Add($"ask {replacing}"); return Answer; }
        public bool ConfirmUninstall() { Calls.Add("confirm"); return Confirm; }
        public void InstallFailed() => Calls.Add("failed");
    }

    static readonly string Root = Path.Combine(Path.GetTempPath(), "selnerex-install-flow");
    static readonly string Local = Path.Combine(Root, "Local"), Roaming = Path.Combine(Root, "Roaming");
    static readonly string Downloaded = Path.Combine(Root, "Downloads", "Selnerex.exe");
    static readonly string Installed = InstallRules.InstalledExe(Local);
    static readonly string Shortcut = InstallRules.ShortcutPath(Roaming);

    /// <summary>
    /// Every fact set describes a single-file build 5 running from the downloads path.
    /// installedBuild reaches an InstalledCopy only when installed is true, so a build number alone
    /// does not make an installed copy exist.
    /// </summary>
    static InstallFacts Facts(string[] args, long? installedBuild = null, bool installed = false, string[]? declined = null) => new()
    {
        ExePath = Downloaded, LocalAppData = Local, SingleFile = true, OwnBuild = 5, Args = args,
        Installed = installed ? new InstalledCopy(installedBuild) : null, Declined = declined ?? [],
    };

    /// <summary>
    /// 42 is passed as the process id that a started copy receives as "--after 42". The logger does
    /// nothing.
    /// </summary>
    static bool Run(Machine m, InstallFacts facts) =>
        InstallFlow.AtLaunch(facts, "1.2.0", Roaming, 42, "the Downloads folder", m, m, _ => { });

    [TestMethod]
    public void AtLaunchCarriesOutEachVerdict()
    {
        // Stay: a launch that is not plain touches nothing.
        var m = new Machine();
        Assert.IsFalse(Run(m, Facts(["--background"])));
        CollectionAssert.AreEqual(Array.Empty<string>(), m.Calls);

        // StartInstalled: a newer installed copy is started with the forwarded arguments.
        m = new Machine();
        // Build 7 is newer than OwnBuild 5, so the installed copy is started with this launch's
        // arguments, and nothing is asked.
        Assert.IsTrue(Run(m, Facts(["--x"], installedBuild: 7, installed: true)));
        CollectionAssert.AreEqual(new[] { $"start {Installed} --x --after 42" }, m.Calls);
        m = new Machine { Starts = false };
        Assert.IsFalse(Run(m, Facts([], installedBuild: 7, installed: true)), "it did not start: this copy goes on");

        // Offer, Not now: the place is saved after the earlier declines, nothing is installed.
        m = new Machine { Answer = false };
        // Build 3 is older than 5, so the user is asked with replacing true. On a decline this
        // download path is appended after the earlier declined one, and the whole list is saved.
        Assert.IsFalse(Run(m, Facts([], installedBuild: 3, installed: true, declined: ["/elsewhere/S.exe"])));
        CollectionAssert.AreEqual(new[] { "ask True", $"declined /elsewhere/S.exe|{Downloaded}" }, m.Calls);

        // Offer, Install: copy, shortcut, entry, registrations, then the installed copy takes over.
        m = new Machine { Answer = true };
        // With nothing installed the prompt gets replacing false. The asserted list is the order
        // the flow runs its steps, ending with a start that names the download through
        // --installed-from.
        Assert.IsTrue(Run(m, Facts([])));
        CollectionAssert.AreEqual(new[]
        {
            "ask False", $"copy {Downloaded} {Installed}", $"shortcut {Shortcut} {Installed}",
            $"entry {Installed} 1.2.0", $"point {Installed}",
            $"start {Installed} --after 42 --installed-from {Downloaded}",
        }, m.Calls);

        // A copy that fails tells the user, and this copy goes on where it is.
        m = new Machine { Answer = true, CopyFails = true };
        // The IOException thrown by the copy does not escape AtLaunch. No shortcut, entry or start
        // follows, only InstallFailed.
        Assert.IsFalse(Run(m, Facts([])));
        CollectionAssert.AreEqual(new[] { "ask False", "failed" }, m.Calls);
    }

    [TestMethod]
    public void UninstallRemovesOnlyAfterConfirmation()
    {
        var m = new Machine { Confirm = false };
        // Declining the confirmation returns 1 and makes no other call.
        Assert.AreEqual(1, InstallFlow.Uninstall(Local, Roaming, m, m, _ => { }));
        CollectionAssert.AreEqual(new[] { "confirm" }, m.Calls);

        m = new Machine();
        Assert.AreEqual(0, InstallFlow.Uninstall(Local, Roaming, m, m, _ => { }));
        // After confirmation, running copies are asked to quit before the shortcut's registrations
        // are removed. The install folder is scheduled for removal rather than deleted, and 0 is
        // returned.
        CollectionAssert.AreEqual(new[] { "confirm", "quit", "remove " + Shortcut, "schedule " + InstallRules.InstallDir(Local) }, m.Calls);
    }
}
