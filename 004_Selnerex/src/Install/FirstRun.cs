using System.IO;

namespace Selnerex.Install;

public static class InstallFlow {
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
