/*
 * Verifies a release's signature with the public key over the statement bytes UpdateFeed defines,
 * returning false rather than throwing on bad input.
 */
using System.Security.Cryptography;

namespace Selnerex.Updates;

public static class UpdateSignature
{
    /// <summary>Checks the release's base64, DER-encoded ECDSA-SHA256 signature over
    /// <see cref="UpdateFeed.Statement"/>.</summary>
    public static bool Verify(ECDsa key, UpdateRelease r)
    {
        // A signature too long for this buffer fails decoding and counts as invalid.
        var buffer = new byte[100];
        if (!Convert.TryFromBase64String(r.File.Signature, buffer, out var length)) return false;
        try { return key.VerifyData(UpdateFeed.Statement(r), buffer.AsSpan(0, length), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
        catch (CryptographicException) { return false; }
    }
}
