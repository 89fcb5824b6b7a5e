using System.Security.Cryptography;

namespace Selnerex.Updates;

/// <summary>Reads the update verification key.</summary>
public static class UpdateKey
{
    /// <summary>The OID of the named curve P-256.</summary>
    public const string P256 = "1.2.840.10045.3.1.7";

    /// <summary>Reads a base64 SubjectPublicKeyInfo. Only a P-256 key is accepted; otherwise
    /// null, with the reason in <paramref name="off"/>.</summary>
    public static ECDsa? Parse(string text, out string? off)
    {
        // Null is treated as empty and reported as "no public key".
        var trimmed = (text ?? "").Trim();
        off = null;
        if (trimmed.Length == 0) { off = "no public key"; return null; }
        var bytes = new byte[512];
        // 600 base64 characters decode to at most 450 bytes, so longer text is refused before
        // decoding and the 512-byte buffer always fits.
        if (trimmed.Length > 600 || !Convert.TryFromBase64String(trimmed, bytes, out var count)) { off = "bad public key"; return null; }
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(bytes.AsSpan(0, count), out var read);
            var curve = ecdsa.ExportParameters(false).Curve;
            // read == count rejects trailing bytes after the key. The size and named-curve OID
            // checks pin P-256.
            if (read == count && ecdsa.KeySize == 256 && curve.IsNamed && curve.Oid.Value == P256) return ecdsa;
        }
        catch (CryptographicException) { }
        // Disposed on every failure path. The caller owns and disposes a returned key.
        ecdsa.Dispose();
        off = "bad public key";
        return null;
    }
}
