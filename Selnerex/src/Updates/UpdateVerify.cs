using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selnerex.Updates;

/// <summary>
/// Checking a downloaded bundle before it is believed.
///
/// The length is compared as well as the hash. Length is free to check, and
/// when the file is the wrong size that is known before a byte is read.
/// </summary>
public static class UpdateVerify
{
    /// <summary>
    /// What is wrong with the copy at <paramref name="path"/>, one of
    /// "missing", "size", "sha256" and "signature", or null when it is
    /// exactly the bundle that was signed.
    /// </summary>
    public static string? Problem(string path, UpdateRelease r, ECDsa key)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);

            // A wrong length returns before any hashing, which is most of the cost for a large
            // file.
            if (file.Length != r.File.Size)
                return "size";

            // The manifest entry has lower-case hex.
            var got = Convert.ToHexStringLower(SHA256.HashData(file));

            // FixedTimeEquals is false when the lengths differ, so an upper-case or malformed hash
            // in the manifest reads as "sha256".
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(got),
                    Encoding.ASCII.GetBytes(r.File.Sha256)))
                return "sha256";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing, locked or unreadable file all come back as "missing".
            return "missing";
        }

        // The signature is checked only once the bytes match in size and hash.
        return UpdateSignature.Verify(key, r) ? null : "signature";
    }

    /// <summary>
    /// The SHA-256 of a file that may be being written to, opened with
    /// shared writes; null when it cannot be read at all.
    /// </summary>
    public static string? Sha256Of(string path)
    {
        try
        {
            // Shared read, write and delete so a writer is never blocked. The hash is of whatever
            // is there at that moment.
            using var file = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                64 * 1024,
                FileOptions.SequentialScan);

            return Convert.ToHexStringLower(SHA256.HashData(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
