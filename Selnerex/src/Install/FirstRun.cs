using System.IO;

namespace Selnerex.Install;

public static class InstallFlow {
	    // Decides what becomes of this launch and carries it out. True when another copy was started
	    // and this process should exit; false when it goes on as it is.
	    public static bool AtLaunch(InstallFacts facts, string version, string roamingAppData, int pid,
	            string placeKind, IInstallSystem system, IInstallUi ui, Action<string> log) {
	        var verdict = InstallRules.Decide(facts);
	        var installed = InstallRules.InstalledExe(facts.LocalAppData);
	        if (verdict.Kind == InstallVerdictKind.Stay) { log("Install: staying (" + verdict.Reason + ")"); return false; }
	        if (verdict.Kind == InstallVerdictKind.StartInstalled) {
	            bool started = system.Start(installed, InstallRules.ForwardArgs(facts.Args, pid, null));
	            log(started ? "Install: " + verdict.Reason + ", started it" : "Install: the installed copy did not start, staying");
	            return started;
	        }
	        if (verdict.Kind == InstallVerdictKind.Offer && !ui.AskInstall(verdict.Replacing)) {
	            system.SaveDeclined(InstallRules.Declining(verdict.Place ?? facts.ExePath, facts.Declined));
	            log($"Install: not now (running from {placeKind})");
	            return false;
	        }
	        try {
	            system.CopyVerified(facts.ExePath, installed);
	            system.CreateShortcut(InstallRules.ShortcutPath(roamingAppData), installed);
	            system.WriteUninstallEntry(installed, version);
	            system.PointRegistrationsAt(installed);
	        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) {
	            log("Install: failed (" + e.GetType().Name + ")");
	            ui.InstallFailed();
	            return false;
	        }
	        // The installed copy waits for this process to exit and is told where it came from.
	        bool handed = system.Start(installed, InstallRules.ForwardArgs(facts.Args, pid, facts.ExePath));
	        log(handed ? "Install: installed, the installed copy takes over" : "Install: installed, but the installed copy did not start");
	        return handed;
	    }

	    // After confirmation, quits a running copy, removes the current user's registrations and schedules
	    // the program folder for removal; the data folder stays. 1 if cancelled, otherwise 0.
	    public static int Uninstall(string localAppData, string roamingAppData,
	            IInstallSystem system, IInstallUi ui, Action<string> log) {
	        // Cancelling returns before anything is quit or removed.
	        if (!ui.ConfirmUninstall()) { log("Uninstall: cancelled"); return 1; }
	        bool quit = system.QuitRunning();
	        // Only the roaming shortcut path and the local program folder are passed on; the data
	        // folder is never handed to system.
	        system.RemoveRegistrations(InstallRules.ShortcutPath(roamingAppData));
	        bool scheduled = system.ScheduleRemoval(InstallRules.InstallDir(localAppData));
	        // A copy that did not quit, or a folder that could not be scheduled, only changes this
	        // line; the result is still 0.
	        log($"Uninstall: registrations removed{(quit ? "" : ", a running Selnerex did not quit")}, the program folder "
	            + (scheduled ? "goes after exit" : "could not be scheduled for removal") + "; the data folder stays");
	        return 0;
	    }
	}

// File-system actions used by the installer; copies and moves replace an existing target.
public class InstallFiles
{
    // CreateDirectory succeeds when the directory already exists.
    public virtual void CreateDirectory(string dir) => Directory.CreateDirectory(dir);

    public virtual void Copy(string from, string to) => File.Copy(from, to, overwrite: true);
    public virtual void Replace(string from, string to) => File.Move(from, to, overwrite: true);

    // Deleting an already-missing file succeeds silently.
    public virtual void Delete(string path) { if (File.Exists(path)) File.Delete(path); }
}
