using System.IO;
using System.Security.Cryptography;

namespace Selnerex.Updates;

/// <summary>The small file operations the swap needs, overridable for tests. CanWrite
/// probes the folder with a real write.</summary>
public class UpdateFiles
{
    /// <summary>
    /// Overwrites, so a stale staged copy from an earlier run is replaced.
    /// </summary>
    public virtual void Copy(string from, string to) => File.Copy(from, to, overwrite: true);
    /// <summary>
    /// Does not overwrite. Swap and Undo therefore clear the target first.
    /// </summary>
    public virtual void Move(string from, string to) => File.Move(from, to);
    public virtual void Delete(string path) => File.Delete(path);
    public virtual bool Exists(string path) => File.Exists(path);
    public virtual bool CanWrite(string folder)
    {
        var probe = Path.Combine(folder, $".selnerex-write-{Guid.NewGuid():N}.tmp");
        // A unique CreateNew name never clobbers an existing file, and DeleteOnClose removes the
        // probe again.
        try { using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { } return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }
}

/// <summary>The file level half of the update: naming, staging, the two moves, cleanup.</summary>
public sealed class UpdateInstaller(UpdateFiles? files = null)
{
    /// <summary>
    /// Null means the real file system.
    /// </summary>
    readonly UpdateFiles io = files ?? new UpdateFiles();

    /// <summary>The prior image, set aside by a swap and swept on a later launch.</summary>
    public static string OldPath(string exe) => Sibling(exe, ".old.exe");

    /// <summary>The next image, staged and checked before it is swapped in.</summary>
    public static string NewPath(string exe) => Sibling(exe, ".new.exe");

    /// <summary>
    /// Example: "C:\App\Selnerex.exe" with ".new.exe" gives "C:\App\Selnerex.new.exe".
    /// </summary>
    static string Sibling(string exe, string suffix) => Path.Combine(Path.GetDirectoryName(exe)!, Path.GetFileNameWithoutExtension(exe) + suffix);

    /// <summary>Swap in place where the folder is writable, otherwise open the folder.</summary>
    public InstallWay Plan(string exe)
    {
        return io.CanWrite(Path.GetDirectoryName(exe)!) ? InstallWay.Swap : InstallWay.OpenFolder;
    }

    /// <summary>Copies the verified download to the staged name and re-verifies the copy.</summary>
    public void Stage(string exe, string verified, UpdateRelease release, ECDsa key)
    {
        var new_ = NewPath(exe);
        // The copy is checked again because the copied bytes, not the download, are what gets
        // swapped in. A failed check deletes the copy and throws.
        io.Copy(verified, new_);
        var off = UpdateVerify.Problem(new_, release, key);
        if (off is null) return;
        Discard(exe);
        throw new UpdateDownloadException("staged " + off);
    }

    /// <summary>Removes the staged copy, if any.</summary>
    public void Discard(string exe)
    {
        // Failures are ignored. A leftover copy is removed by Cleanup.
        try { if (io.Exists(NewPath(exe))) io.Delete(NewPath(exe)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Rename the running image aside, then the staged one in; if that fails the
    /// prior image is moved back.</summary>
    public void Swap(string exe)
    {
        var new_ = NewPath(exe);
        // Checked before the running image is touched, so a missing copy leaves everything in
        // place.
        if (!io.Exists(new_)) throw new FileNotFoundException("staged copy missing");
        var old = OldPath(exe);
        // If the old image cannot be deleted, it is renamed to a tick-stamped ".old-" name that
        // Cleanup also removes. If that rename fails too, the exception escapes before exe is
        // moved.
        if (io.Exists(old)) { try { io.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { io.Move(old, Sibling(exe, $".old-{DateTime.UtcNow.Ticks}.exe")); } }
        io.Move(exe, old);
        try { io.Move(new_, exe); }
        catch { try { io.Move(old, exe); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } throw; }
    }

    /// <summary>Backs out a swap: the prior image is moved back.</summary>
    public bool Undo(string exe)
    {
        var old = OldPath(exe);
        if (!io.Exists(old)) return false;
        // The current image is deleted first because Move will not overwrite it. Returns false if
        // there is no prior image or the file system refuses.
        try { if (io.Exists(exe)) io.Delete(exe); io.Move(old, exe); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Deletes leftover old and staged images. Returns the count.</summary>
    public int Cleanup(string exe)
    {
        var dir = Path.GetDirectoryName(exe)!;
        var stem = Path.GetFileNameWithoutExtension(exe);
        int removed = 0;
        IEnumerable<string>? candidates;
        try { candidates = Directory.GetFiles(dir, stem + ".old*.exe").Append(NewPath(exe)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
        foreach (var path in candidates)
        {
            var name = Path.GetFileName(path);
            if (name == stem + ".old.exe" || name == stem + ".new.exe" || name.StartsWith(stem + ".old-", StringComparison.Ordinal))
                try { if (!io.Exists(path)) continue; io.Delete(path); removed++; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Deletes the sibling folders of <paramref name="baseDirectory"/>, but only when its parent
    /// is named <paramref name="appName"/> and that parent's parent is named <c>.net</c>.
    /// Returns the count.
    /// </summary>
    public static int PruneExtractions(string baseDirectory, string appName)
    {
        // Trailing separators are trimmed so that Name and Parent refer to this folder, not an
        // empty last segment.
        var current = new DirectoryInfo(baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var scheme = current.Parent;
        // Deletes only under a ".net\<appName>\<current>" layout. appName is matched ignoring
        // case, ".net" exactly. Any other layout deletes nothing.
        if (scheme is null || scheme.Parent is null || !string.Equals(scheme.Name, appName, StringComparison.OrdinalIgnoreCase) || scheme.Parent.Name != ".net") return 0;
        int removed = 0;
        try
        {
            foreach (var sibling in scheme.GetDirectories())
            {
                // The folder the process runs from is never deleted.
                if (string.Equals(sibling.FullName, current.FullName, StringComparison.OrdinalIgnoreCase)) continue;
                // Each failure is skipped on its own, so one locked folder does not stop the rest.
                try { sibling.Delete(recursive: true); removed++; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return removed;
    }
}
