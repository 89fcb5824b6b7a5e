using System.IO;

namespace Selnerex.Install;

/// <summary>What the shell is asked to do with one decision.</summary>
public sealed record InstallVerdict(InstallVerdictKind Kind, string? Reason = null, string? Place = null, bool Replacing = false);

/// <summary>The copy already installed, with its build if that could be read.</summary>
public sealed record InstalledCopy(long? Build);

/// <summary>
/// Everything the install decision can see, in plain values. The shell reads the operating
/// system (<see cref="InstallEnv"/>), this says what to do about it, and the matrix test
/// walks the rules as data - nothing here touches the system.
/// </summary>
public sealed record InstallFacts
{
    public required string ExePath { get; init; }
    public required string LocalAppData { get; init; }
    public IReadOnlyList<string> ProgramFolders { get; init; } = Array.Empty<string>();

    /// <summary>Only the published exe installs itself; the tests and a direct build do not.</summary>
    public bool SingleFile { get; init; }
    /// <summary><see cref="EmbeddedApp.SessionHash"/>; 0 means a development build with no stamp.</summary>
    public long OwnBuild { get; init; }

    /// <summary>What is installed already, if anything readable.</summary>
    public InstalledCopy? Installed { get; init; }

    /// <summary>Places already answered Not now, the most recent last.</summary>
    public IReadOnlyList<string> Declined { get; init; } = Array.Empty<string>();
    public string[] Args { get; init; } = Array.Empty<string>();

    /// <summary>SDR_NO_INSTALL=1 - the leave for CI and for work that runs the fresh exe elsewhere.</summary>
    public bool OptedOut { get; init; }
}

/// <summary>The decision, and what the shell is asked to do about it.</summary>
public enum InstallVerdictKind
{
    Stay,
    StartInstalled,
    Install,
    Offer,
}

/// <summary>
/// Decides whether the running copy stays, starts the installed one, or offers to install itself.
/// </summary>
public static class InstallRules
{
    public const string ExeName = "Selnerex.exe";
    public const string OptOutVariable = "SDR_NO_INSTALL";

    // Marks a launch forwarded from another copy; the path of that copy follows it.
    public const string InstalledFrom = "--installed-from";

    // The family of App.StateArgs that are not a plain launch.
    public const string Uninstall = "--uninstall";
    public const string Quit = "--quit";
    /// <summary>
    /// Matched exactly and case-sensitively against every argument, value positions included.
    /// </summary>
    private static readonly string[] NotPlain =
    [
        "--background", "--selftest", "--pill-states", Uninstall, Quit, "--updated", "--after", InstalledFrom, "--data-dir",
    ];

    // The Add/Remove Programs entry.
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Selnerex";
    /// <summary>
    /// Caps both the saved list and what is loaded back from it.
    /// </summary>
    public const int MaxDeclined = 20;

    public static string InstallDir(string localAppData) =>
        Path.Combine(localAppData, "Programs", "Selnerex");

    public static string InstalledExe(string localAppData) =>
        Path.Combine(InstallDir(localAppData), ExeName);

    /// <summary>The path the Start Menu shortcut is kept at.</summary>
    public static string ShortcutPath(string roamingAppData) =>
        Path.Combine(roamingAppData, "Microsoft", "Windows", "Start Menu", "Programs", "Selnerex.lnk");

    /// <summary>
    /// Nothing is brought where the user never asked for it. A launch that is not plain, an
    /// opted-out or development run, the installed copy itself, a machine-wide folder and any
    /// place already declined all stay as they are.
    /// </summary>
    public static InstallVerdict Decide(InstallFacts f)
    {
        // A launch with a pending state is never turned into an install.
        if (f.Args.Any(a => Array.IndexOf(NotPlain, a) >= 0))
            return Stay("not a plain launch");

        if (f.OptedOut)
            return Stay("SDR_NO_INSTALL=1");

        if (!f.SingleFile)
            return Stay("not the single-file exe");

        // Negative stamps are also treated as a development build.
        if (f.OwnBuild <= 0)
            return Stay("a development build");

        var exe = Normalize(f.ExePath);
        // This comes before the build comparison; otherwise the installed copy, whose build equals
        // its own, would be told to start itself.
        if (IsUnder(exe, InstallDir(f.LocalAppData)))
            return Stay("installed");

        // Program Files is never a place to offer from.
        if (f.ProgramFolders.Any(p => p.Length > 0 && IsUnder(exe, p)))
            return Stay("in Program Files");

        // An installed build at least as new as this one is started instead.
        if (f.Installed is { Build: { } installed } && installed >= f.OwnBuild)
            return new InstallVerdict(InstallVerdictKind.StartInstalled, "the same or a newer build is installed");

        // Checked after StartInstalled, so a declined place still hands over to an installed copy
        // that is at least as new.
        if (f.Declined.Any(d => SamePath(d, exe)))
            return Stay("Not now was chosen for this place");

        // Replacing is true when the installed copy is older or its build could not be read.
        return new InstallVerdict(InstallVerdictKind.Offer, Place: exe, Replacing: f.Installed is not null);
    }

    /// <summary>
    /// The reason is for the shell; Place and Replacing keep their defaults.
    /// </summary>
    static InstallVerdict Stay(string reason) => new(InstallVerdictKind.Stay, reason);

    /// <summary>
    /// What the installed copy is handed when a start elsewhere chose it: the visible launch
    /// arguments, the process it waits for, and the copy that forwarded it.
    /// </summary>
    public static string[] ForwardArgs(string[] args, int pid, string? original)
    {
        // Example: pid 1234 and original D:\S.exe add "--after", "1234", "--installed-from",
        // "D:\S.exe" after the visible arguments.
        var a = Selnerex.Updates.UpdateLaunch.Visible(args).ToList();
        a.Add("--after");
        // Invariant culture keeps the pid in plain digits whatever the user's locale is.
        a.Add(pid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (original is not null) { a.Add(InstalledFrom); a.Add(original); }
        return a.ToArray();
    }

    /// <summary>The path of the copy this launch was forwarded from, or null where there is none.</summary>
    public static string? InstalledFromPath(string[] args)
    {
        var at = Array.IndexOf(args, InstalledFrom);
        // Null when the flag is last, or when its value is empty or is another flag.
        return at < 0 || at + 1 >= args.Length || args[at + 1].Length == 0 || args[at + 1].StartsWith("--", StringComparison.Ordinal)
            ? null
            : args[at + 1];
    }

    /// <summary>
    /// Whether the copy a launch was forwarded from may be recycled: an .exe on a fixed local
    /// drive, not on a network path, and never the installed exe itself.
    /// </summary>
    public static bool MayRecycle(string original, DriveType? drive, string installedExe) =>
        !original.StartsWith(@"\\", StringComparison.Ordinal)
        && drive == DriveType.Fixed
        && !SamePath(original, installedExe)
        && original.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where the prompt says the running copy came from.</summary>
    public static string PlaceKind(string exe, string? downloads, string? desktop, DriveType? drive) =>
        exe.StartsWith(@"\\", StringComparison.Ordinal) || drive == DriveType.Network ? "a network drive"
        : drive is DriveType.Removable or DriveType.CDRom ? "a removable disk"
        : downloads is not null && IsUnder(exe, downloads) ? "the Downloads folder"
        : desktop is not null && IsUnder(exe, desktop) ? "the desktop"
        : "another folder";

    /// <summary>
    /// What the declines become after one more - the place moved to the end, most recent last,
    /// and none of them can grow without bound.
    /// </summary>
    public static List<string> Declining(string place, IReadOnlyList<string> declined) =>
        declined.Where(d => !SamePath(d, place)).Append(place).TakeLast(MaxDeclined).ToList();

    /// <summary>
    /// Compared ignoring case after both paths are resolved and stripped of trailing separators.
    /// </summary>
    public static bool SamePath(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The separator is appended so that C:\Apps\Selnerex2 is not counted as under
    /// C:\Apps\Selnerex, and a folder is not under itself.
    /// </summary>
    public static bool IsUnder(string path, string folder) =>
        Normalize(path).StartsWith(Normalize(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    static string Normalize(string path)
    {
        // Relative paths and ".." are resolved against the current directory; a path that cannot
        // be resolved is compared as given.
        try { path = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
