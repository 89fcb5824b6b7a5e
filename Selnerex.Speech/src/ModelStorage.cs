using System.Text.RegularExpressions;

namespace Selnerex.Speech;

/// <summary>
/// Storage housekeeping for downloaded recognition models under the models
/// root. Model folders are "&lt;language&gt;-&lt;hash&gt;" — a two-or-three-letter
/// language and eight lowercase hex characters. Each such folder directly under
/// the root is a model; everything else under the root is left untouched.
/// </summary>
public static partial class ModelStorage
{
    /// <summary>
    /// How long an interrupted download's files are left alone before the next
    /// cleanup may remove them.
    /// </summary>
    internal static readonly TimeSpan PartialMaxAge = TimeSpan.FromDays(14);

    /// <summary>
    /// Counts only the files directly in the folder, not subfolders. A missing or unreadable folder
    /// counts as 0 bytes.
    /// </summary>
    public static long Bytes(string directory)
    {
        try
        {
            var dir = new DirectoryInfo(directory);
            if (!dir.Exists)
                return 0;
            long total = 0;
            foreach (var file in dir.EnumerateFiles())
                total += Math.Max(0, file.Length);
            return total;
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Rounds to the nearest decimal megabyte, and negative input counts as 0. For example,
    /// 1,499,999 bytes gives 1 and 1,500,000 gives 2.
    /// </summary>
    internal static long Megabytes(long bytes) => (Math.Max(0, bytes) + 500_000) / 1_000_000;

    public static bool IsModelFolder(string name) => FolderName().IsMatch(name);

    /// <summary>What one removal came to.</summary>
    public readonly record struct Removed(int Folders, long Bytes, int Failed)
    {
        internal string LogLine =>
            $"LocalSpeech: downloaded models deleted ({Folders} folder(s), {ModelStorage.Megabytes(Bytes)} MB" +
            (Failed > 0 ? $", {Failed} could not be removed" : "") + ")";
    }

    /// <summary>Deletes one model folder; the outcome is empty when the name shows it is not a model folder or it no longer exists.</summary>
    public static Removed DeleteFolder(string folder)
    {
        // The name is checked before anything is touched, so a path not named like a model folder
        // is never deleted. Trimming the trailing separator lets "…/en-0a1b2c3d/" still yield its
        // name.
        if (!IsModelFolder(Path.GetFileName(Path.TrimEndingDirectorySeparator(folder))) ||
            !Directory.Exists(folder))
            return default;
        // Measured before deleting, since nothing is left to measure afterwards. A failed delete
        // reports no bytes even if some files went.
        var bytes = Bytes(folder);
        try
        {
            Directory.Delete(folder, recursive: true);
            return new Removed(1, bytes, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Removed(0, 0, 1);
        }
    }

    /// <summary>
    /// Removes every model folder directly under the root and adds up what was removed.
    /// </summary>
    public static Removed DeleteAll(string root)
    {
        var result = new Removed();
        string[] directories;
        try
        {
            // A missing root yields nothing to remove, not an error.
            directories = Directory.Exists(root) ? Directory.GetDirectories(root) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return result;
        }
        foreach (var directory in directories)
        {
            if (!IsModelFolder(Path.GetFileName(directory)))
                continue;
            var removed = DeleteFolder(directory);
            result = new Removed(
                result.Folders + removed.Folders,
                result.Bytes + removed.Bytes,
                result.Failed + removed.Failed);
        }
        return result;
    }

    /// <summary>
    /// Removes resume leftovers in the model folders: stray ".tmp-" partials,
    /// ".json" markers whose folder is not being downloaded or whose partial is
    /// gone, and partial files (with their markers) whose folder is not being
    /// downloaded, that have no marker, or that are older than
    /// <see cref="PartialMaxAge"/>. Empty folders not being downloaded are
    /// removed too. Best-effort throughout: anything that cannot be read or
    /// deleted is skipped. Returns how many stale partials were removed.
    /// </summary>
    internal static int CleanUp(string root, IReadOnlySet<string> folders, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var removed = 0;
        string[] directories;
        try
        {
            directories = Directory.Exists(root) ? Directory.GetDirectories(root) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
        foreach (var directory in directories)
        {
            var id = Path.GetFileName(directory);
            if (!IsModelFolder(id))
                continue;
            // A folder in the set is one being downloaded right now, so its live partials and
            // markers are kept.
            var active = folders.Contains(id);
            string[] names;
            try
            {
                names = Directory.GetFiles(directory).Select(Path.GetFileName).ToArray()!;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            // Snapshot taken once. Files deleted earlier in this loop still count as present for
            // later names.
            var present = names.ToHashSet(StringComparer.Ordinal);
            foreach (var name in names)
            {
                if (!name.StartsWith(".partial-", StringComparison.Ordinal))
                    continue;
                var path = Path.Combine(directory, name);
                // Temporary partials are removed whatever the folder's state.
                if (name.Contains(".tmp-", StringComparison.Ordinal))
                {
                    TryDelete(path);
                    continue;
                }
                if (name.EndsWith(".json", StringComparison.Ordinal))
                {
                    // For example, ".partial-x.json" belongs to ".partial-x". The marker stays
                    // only while its folder is active and its partial was present.
                    var owner = name[..^".json".Length];
                    if (!active || !present.Contains(owner))
                        TryDelete(path);
                    continue;
                }
                var marker = name + ".json";
                // Age comes from the newer of the partial and its marker. A missing file reads as
                // DateTime.MinValue so it never makes the pair look recent.
                var edited = Enumerable.Max([path, Path.Combine(directory, marker)],
                    file => File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue);
                // A partial survives only if its folder is active, it has a marker, and it is
                // within PartialMaxAge.
                if (active && present.Contains(marker) && now - edited <= PartialMaxAge)
                    continue;
                TryDelete(path);
                TryDelete(Path.Combine(directory, marker));
                // Counts partials only, not markers or temporary files.
                removed++;
            }
            // Non-recursive delete: it throws if anything appeared since the check, and that is
            // ignored.
            if (!active)
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                        Directory.Delete(directory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
        }
        return removed;
    }

    /// <summary>
    /// File.Delete does not throw for a file that is already gone.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Lowercase only. "en-0a1b2c3d" matches, while "EN-0A1B2C3D" and "en-0a1b2c3" do not.
    /// </summary>
    [GeneratedRegex("^[a-z]{2,3}-[a-f0-9]{8}$")]
    private static partial Regex FolderName();
}
