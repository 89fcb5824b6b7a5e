using System.IO;
using System.Security.Cryptography;

namespace Selnerex.Install;

/// <summary>
/// Copies the running file into place, and takes the copy only once its length and
/// SHA-256 match the file that ran.
/// </summary>
public static class InstallCopy
{
    /// <param name="files">The file work a test replaces; the unset value does it for real.</param>
    public static void Verified(string source, string destination, InstallFiles? files = null)
    {
        // Without a test double, the real file operations are used.
        var disk = files ?? new InstallFiles();
        disk.CreateDirectory(Path.GetDirectoryName(destination));

        // write the copy beside the destination, where it can be checked before it stands
        // under the real name
        var staging = destination + ".new";
        disk.Copy(source, staging);
        // The source is hashed after the copy is written, so the check compares against the
        // source's contents as they are once copying has finished.
        var (length, hash) = Measure(source);

        var (copied, digest) = Measure(staging);
        // Unequal lengths also fail the comparison; the staged file is removed so no partial copy
        // is left beside the destination.
        if (length != copied || !CryptographicOperations.FixedTimeEquals(hash, digest))
        {
            disk.Delete(staging);
            throw new InvalidDataException("the copy differs");
        }

        try
        {
            disk.Replace(staging, destination);
        }
        catch
        {
            // best-effort on this path, and the original failure is what surfaces
            try { disk.Delete(staging); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Length and SHA-256 of a file.</summary>
    public static (long Length, byte[] Sha256) Measure(string path)
    {
        // Shared read, write and delete access lets this open a file that another handle already
        // holds open.
        using var read = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 65536, FileOptions.SequentialScan);
        return (read.Length, SHA256.HashData(read));
    }
}
