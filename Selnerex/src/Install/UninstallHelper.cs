using System.IO;

namespace Selnerex.Install;

/// <summary>What the uninstall hands to the child that waits for this process to die.</summary>
public static class UninstallHelper
{
    /// <summary>
    /// The folders travel as environment variables that cmd expands inside the quotes, so paths
    /// with spaces need no escaping on the command line.
    /// </summary>
    public const string DirVariable = "SDR_UNINSTALL_DIR";
    public const string ExtractVariable = "SDR_UNINSTALL_EXTRACT";

    // try-until-gone: up to fifteen passes about a second apart, each removing the extraction
    // folder and the install folder, stopping once the install folder no longer exists.
    // The folders come from the child's environment, not its command line.
    public const string Arguments =
        $"/d /q /c \"for /l %i in (1,1,15) do " +
        $"@(ping -n 2 127.0.0.1 >nul & rmdir /s /q \"%{ExtractVariable}%\" 2>nul " +
        $"& rmdir /s /q \"%{DirVariable}%\" 2>nul & if not exist \"%{DirVariable}%\" exit /b 0)\"";

    /// <summary>
    /// The folder to sweep when the uninstall happens while the app runs from its extraction.
    /// </summary>
    /// <remarks>
    /// When the base directory sits in a folder named after the app inside a <c>.net</c> folder,
    /// that app folder is returned; otherwise the install folder.
    /// </remarks>
    public static string ExtractionFolder(string baseDirectory, string appName, string installDir)
    {
        // Trailing separators are trimmed so that Parent steps up from the base directory itself.
        var dir = new DirectoryInfo(baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var bundle = dir.Parent;
        // For example, a base of ...\.net\Selnerex\abc gives ...\.net\Selnerex. The app name is
        // matched ignoring case, while ".net" must match exactly.
        if (bundle?.Parent is not { Name: ".net" } || !string.Equals(bundle.Name, appName, StringComparison.OrdinalIgnoreCase))
            return installDir;
        return bundle.FullName;
    }
}
