namespace Selnerex.Install;

/// <summary>
/// What the install and uninstall flows ask of the machine: the Windows footprint
/// (Installer.WindowsInstallSystem), or a test double.
/// </summary>
public interface IInstallSystem
{
    /// <summary>Copies the running file into place; throws when the copy differs or cannot be made.</summary>
    void CopyVerified(string source, string destination);
    void CreateShortcut(string shortcut, string target);
    void WriteUninstallEntry(string exe, string version);
    /// <summary>Points the open-at-login entry and the link handler at this copy.</summary>
    void PointRegistrationsAt(string exe);
    /// <summary>True when a process was started.</summary>
    bool Start(string exe, string[] args);
    void SaveDeclined(IReadOnlyList<string> declined);
    /// <summary>True when no copy runs any more.</summary>
    bool QuitRunning();
    void RemoveRegistrations(string shortcut);
    /// <summary>True when the program folder is removed once this process has exited.</summary>
    bool ScheduleRemoval(string installDir);
}

/// <summary>The install and uninstall prompts (Installer.WindowsInstallUi, or a test double).</summary>
public interface IInstallUi
{
    /// <summary>True for Install; false for Not now.</summary>
    bool AskInstall(bool replacing);
    bool ConfirmUninstall();
    void InstallFailed();
}
