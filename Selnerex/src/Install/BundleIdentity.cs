using System.Buffers.Binary;
using System.IO;

namespace Selnerex.Install;

// Reads the version and build stamped into the application's Selnerex.dll carried inside a
// downloaded bundle, located through the manifest the bundle's signature points at.
public sealed record BundleIdentity(string Version, long Build) {
    // Null on any read problem or when the version or build is not valid.
    public static BundleIdentity? Read(string path) {
        try {
	            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536);
	            var dll = BundleFile(file, "Selnerex.dll");
	            if (dll is null) return null;
	            var version = Metadata(dll, "SelnerexVersion");
	            var build = Metadata(dll, "SelnerexBuild");
            if (version is null || !Updates.UpdateFeed.IsVersion(version)
                || !long.TryParse(build, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long b)
                || !Updates.UpdateFeed.IsBuild(b)) return null;
	            return new BundleIdentity(version, b);
	        } catch (Exception e) when (e is IOException or UnauthorizedAccessException
	                                 or InvalidDataException or ArgumentException
	                                 or OverflowException or IndexOutOfRangeException) {
	            return null;
	        }
	    }

	    // The bytes of one entry of the bundle's manifest, matched by name; an entry stored with a
	    // second length is Deflate-compressed and is decompressed here. Null if the entry is missing,
	    // out of range or does not decompress to its full length.
	    public static byte[]? BundleFile(Stream file, string wanted) {
	        if (HeaderOffset(file) is not { } start) return null;
        int avail = (int)Math.Min(file.Length - start, 8 * 1024 * 1024);
        var data = ReadAt(file, start, avail);
        // Layout: a 32-bit version at 0 and a 32-bit entry count at 8, then from 12 a string and
        // 40 bytes that are skipped. Each entry holds offset, length, a third length from version
        // 6 on, one skipped byte, and the name.
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(data);
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
        if (version < 2 || version > 99
            || count is <= 0 or > 100_000) return null;
        int pos = 12;
        ReadString(data, ref pos);
        pos += 40;
        for (int i = 0; i < count; i++) {
            long frameOffset = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(pos));
            long frameLength = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(pos + 8));
            pos += 16;
            long uncompressedLength = 0;
            if (version >= 6) {
                uncompressedLength = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(pos));
                pos += 8;
            }
            pos += 1;
            string name = ReadString(data, ref pos);
            if (name == wanted) {
                // Capping both lengths at ScanLimit keeps the int cast below in range, and the end
                // check keeps ReadAt inside the file.
                if (frameLength is <= 0 or > ScanLimit
                    || uncompressedLength is < 0 or > ScanLimit
                    || frameOffset < 0
                    || frameOffset + (uncompressedLength > 0 ? uncompressedLength : frameLength)
                        > file.Length)
                    return null;
                // A nonzero second length is the number of stored bytes read here; they must
                // inflate to exactly frameLength bytes.
                var raw = ReadAt(file, frameOffset,
                    (int)(uncompressedLength > 0 ? uncompressedLength : frameLength));
	                if (uncompressedLength == 0) return raw;
	                var decoded = new byte[frameLength];
	                using var inflate = new System.IO.Compression.DeflateStream(
	                    new MemoryStream(raw), System.IO.Compression.CompressionMode.Decompress);
	                int decodedCount = 0;
	                while (decodedCount < frameLength) {
	                    int read = inflate.Read(decoded, decodedCount,
	                        (int)frameLength - decodedCount);
	                    if (read <= 0) break;
	                    decodedCount += read;
	                }
	                return decodedCount == frameLength ? decoded : null;
            }
        }
        return null;
    }

    // Size limits: how far into a bundle the signature is searched for and how large an entry may be.
    const long ScanLimit = 64L * 1024 * 1024;
    const int MaxManifest = 8 * 1024 * 1024;

    const int MaxDll = 64 * 1024 * 1024;

    // The marker that follows the manifest offset in a bundle.
    public static readonly byte[] Signature =
        Convert.FromHexString("8b1202b96a612038727b930214d7a03213f5b9e6efae3318ee3b2dce24b36aae");

    // Where the embedded manifest starts: the first occurrence of the signature preceded by an offset
    // that is actually in range (a chance match would point elsewhere). Null if none.
    static long? HeaderOffset(Stream file) {
        var buf = new byte[1024 * 1024];
        // With a 32-byte signature this is 40. Keeping that many tail bytes between reads finds a
        // signature and its offset that straddle a read; after a full first read, start becomes
        // 1,048,576 - 40 = 1,048,536.
        int need = Signature.Length + 8;
        long start = 0; int have = 0;
        file.Position = 0;
        while (start < Math.Min(file.Length, ScanLimit)) {
	            int n = file.Read(buf, have, buf.Length - have);
            if (n <= 0) break;
            var span = buf.AsSpan(0, have + n);
            int from = 0;
	            while (true) {
	                int hit = span[from..].IndexOf(Signature);
                if (hit < 0) break;
                int at = from + hit;
                if (at >= 8) {
                    long target = BinaryPrimitives.ReadInt64LittleEndian(span[(at - 8)..]);
                    // The 8 bytes before the signature are the little-endian manifest offset; an
                    // out-of-range value is a chance match and the search goes on.
                    if (target > 0 && target < file.Length - 16) return target;
                }
                from = at + 1;
            }
            int keep = Math.Min(need, span.Length);
            span[(span.Length - keep)..].CopyTo(buf);
            start += span.Length - keep; have = keep; file.Position = start + have;
        }
        return null;
    }

    static byte[] ReadAt(Stream file, long offset, int length) {
        var buf = new byte[length];
        file.Position = offset; file.ReadExactly(buf);
        return buf;
    }

    // One length-prefixed UTF-8 string, base-128, advancing pos.
    static string ReadString(byte[] data, ref int pos) {
        int len = 0, shift = 0;
        byte b;
        do {
            // Low 7 bits come first, in at most five bytes: 0x85 0x01 gives 5 + 128 = 133.
            b = data[pos++];
            len |= (b & 0x7F) << shift;
            shift += 7;
        } while (b >= 128 && shift < 35);
        if (b >= 128) throw new InvalidDataException("bad string");
        // Strict decoding throws on invalid UTF-8, and a negative or past-end length also throws;
        // both are ArgumentExceptions that Read catches.
        string s = new System.Text.UTF8Encoding(false, true).GetString(data, pos, len);
        pos += len;
        return s;
    }

	    // The value of an assembly metadata attribute with this key in the assembly's bytes: a short
    // value followed by a zero named-argument count. Null if not found.
    public static string? Metadata(byte[] dll, string key) {
	        var keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
	        // The needle is the custom-attribute blob prolog 0x01 0x00, then the key with a
	        // one-byte length, so it matches only keys under 128 bytes.
	        var needle = new byte[3 + keyBytes.Length];
	        needle[0] = 0x01; needle[2] = (byte)keyBytes.Length;
	        keyBytes.CopyTo(needle, 3);
	        var span = dll.AsSpan();
	        int from = 0;
	        while (true) {
	            int hit = span[from..].IndexOf(needle);
	            if (hit < 0) return null;
	            int at = from + hit + needle.Length;
	            // Only a one-byte value length is recognized, so values of 128 bytes or more, and
	            // a null value (0xFF), are not found.
	            if (at < span.Length && span[at] < 0x80) {
	                int length = span[at];
	                int separator = at + 1 + length;
	                if (separator + 2 <= span.Length
	                    && span[separator] == 0 && span[separator + 1] == 0)
	                    return System.Text.Encoding.UTF8.GetString(span.Slice(at + 1, length));
	            }
	            from = from + hit + 1;
	        }
	    }
}
