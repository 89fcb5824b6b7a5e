/*
 * Keeps desktop secrets and state in files under one directory. Dpapi encrypts byte buffers with
 * the Windows data protection API, zeroes plaintext copies, and writes ciphertext to a ".new" file
 * that is then moved over the target. WindowsSessionStore keeps one protected token file plus a
 * ".lock" file; the exclusive handle that AcquireAsync returns shuts out other openers until it is
 * disposed. WindowsSecretStore keeps one protected file per validated name. JsonState loads one
 * JSON object once and rewrites the whole file on each change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace Selnerex.Cloud;

internal static class Dpapi
{
    [System.Runtime.InteropServices.DllImport("crypt32.dll", ExactSpelling = true)]
        static extern bool CryptProtectData(
            ref Blob input,
            nint description,
            nint entropy,
            nint reserved,
            nint prompt,
            int flags,
            out Blob output);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", ExactSpelling = true)]
        static extern bool CryptUnprotectData(
            ref Blob input,
            nint description,
            nint entropy,
            nint reserved,
            nint prompt,
            int flags,
            out Blob output);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true)]
        static extern nint LocalFree(nint allocation);

    /// <summary>
    /// Field order mirrors the native blob, a byte count then a data pointer; reordering the fields
    /// would break the crypt32 calls.
    /// </summary>
    struct Blob
    {
        internal int Length;
        internal unsafe byte* Data;
    }

    /// <summary>
    /// Returns plaintext as a fresh array that the caller owns and must zero after use, as Read and
    /// Get do.
    /// </summary>
    internal static byte[] Unprotect(byte[] envelope) => Transform(envelope, protect: false);

    internal static void WriteProtected(string path, string value)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        byte[] protectedBytes;
        try { protectedBytes = Transform(plain, protect: true); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // The value goes to a temp file, is flushed to disk, then is moved over the target. The
        // target therefore holds either the old ciphertext or the complete new one, and a failure
        // before the move leaves only a stray .new file.
        var tmp = path + ".new";
        using (var stream = File.Open(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(protectedBytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// fixed pins the input so the pointer given to native code stays valid. The native output is
    /// copied to a managed array, then freed with LocalFree in the finally even if the copy throws.
    /// </summary>
    static unsafe byte[] Transform(byte[] input, bool protect)
    {
        if (!OperatingSystem.IsWindows()) throw new CryptographicException();
        fixed (byte* pointer = input)
        {
            var blob = new Blob { Length = input.Length, Data = pointer };
            var ok = protect
                ? CryptProtectData(ref blob, 0, 0, 0, 0, 0x1, out var output)
                : CryptUnprotectData(ref blob, 0, 0, 0, 0, 0x1, out output);
            if (!ok) throw new CryptographicException();
            var span = new Span<byte>(output.Data, output.Length);
            try { return span.ToArray(); }
            finally
            {
                if (!protect) CryptographicOperations.ZeroMemory(span); // plaintext must not linger on the heap
                LocalFree((nint)output.Data);
            }
        }
    }
}

/// <summary>
/// The session on desktop builds: a DPAPI-protected file, guarded by a cross-process lock file beside it.
/// </summary>
internal sealed class WindowsSessionStore : ISessionStore
{
    readonly string directory;
    string TokenPath => Path.Combine(directory, "YOUR_PROJECT_REF.dpapi");

    // Shares the product directory with the agents; the secret name keeps it apart.
    internal WindowsSessionStore() : this(CloudServices.DefaultDirectory) { }

    internal WindowsSessionStore(string directory) => this.directory = directory;

    /// <summary>
    /// FileShare.None makes the open fail while another handle has the lock file open. Only that
    /// sharing violation is retried, every 50 ms, and other IO errors propagate. The returned
    /// stream is the lock and is released on dispose.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(directory))
            throw new BackendException(BackendFailure.Storage, "no Windows session storage");
        Directory.CreateDirectory(directory);
        // Another process holding the lock makes this one wait, briefly.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { return File.Open(TokenPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException error) when ((error.HResult & 0xFFFF) == 32 /* ERROR_SHARING_VIOLATION */)
            { await Task.Delay(50, cancellationToken).ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Only a missing file or directory reads as null. An empty or over-64 KiB file throws
    /// CryptographicException, and decryption and IO failures propagate too.
    /// </summary>
    public string? Read()
    {
        byte[] envelope;
        try
        {
            using var stream = new FileStream(TokenPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length is <= 0 or > 65536) throw new CryptographicException();
            envelope = new byte[(int)stream.Length];
            stream.ReadExactly(envelope);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        var plain = Dpapi.Unprotect(envelope);
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void Save(string refreshToken) => Dpapi.WriteProtected(TokenPath, refreshToken);

    public void Clear()
    {
        if (File.Exists(TokenPath)) File.Delete(TokenPath);
    }
}

/// <summary>
/// The device secret on desktop builds: one DPAPI-protected file per secret name, under the product
/// directory.
/// </summary>
internal sealed class WindowsSecretStore : ISecretStore
{
    /// <summary>
    /// Serializes only the threads that use this instance; nothing here excludes other processes or
    /// other instances.
    /// </summary>
    readonly object gate = new();
    string directory;

    public WindowsSecretStore(string directory) => this.directory = directory;

    /// <summary>
    /// Names must be 1 to 120 ASCII letters, digits, '-', '.' or '_', so the file sits directly in
    /// directory. Invalid names throw ArgumentException, which Get turns into null while Set and
    /// Remove let it propagate.
    /// </summary>
    string PathOf(string name)
    {
        if (name.Length > 120 || name.Length == 0 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            throw new ArgumentException("Invalid secret name.", nameof(name));
        return Path.Combine(directory, "YOUR_PROJECT_REF." + name + ".dpapi");
    }

    /// <summary>
    /// Read as the session store reads its file. A missing, oversized or unreadable secret (or a
    /// name no file can have) reads as null and never throws: its callers have no try around it.
    /// </summary>
    public string? Get(string name)
    {
        try
        {
            byte[] envelope;
            lock (gate)
            {
                using var stream = new FileStream(PathOf(name), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                // Unlike the session store, which throws in this case, an empty or oversized file
                // returns null here.
                if (stream.Length is <= 0 or > 65536) return null;
                envelope = new byte[(int)stream.Length];
                stream.ReadExactly(envelope);
            }
            var plain = Dpapi.Unprotect(envelope);
            try { return Encoding.UTF8.GetString(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException) { return null; }
    }

    public void Set(string name, string value)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("No Windows secret storage.");
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            Dpapi.WriteProtected(PathOf(name), value);
        }
    }

    public void Remove(string name)
    {
        lock (gate)
        {
            // File.Delete ignores a missing file and a missing directory is swallowed, so removing
            // an absent secret does nothing.
            try { File.Delete(PathOf(name)); }
            catch (DirectoryNotFoundException) { }
        }
    }
}

/// <summary>The on-disk state: one JSON object per file, replaced on write. Malformed or oversized files
/// read as empty and self-heal on the next write.</summary>
internal sealed class JsonState
{
    readonly string? path;
    /// <summary>
    /// Loaded once; changes others make to the file are never reread, and the next Persist
    /// overwrites them.
    /// </summary>
    readonly JsonObject values;
    readonly object gate = new();

    internal JsonState(string? path)
    {
        this.path = path;
        values = Load(path);
    }

    /// <summary>
    /// A null path, a missing file, a file over 32 MiB, non-object JSON, or an IO or parse error
    /// all yield an empty object rather than throwing.
    /// </summary>
    static JsonObject Load(string? path)
    {
        if (path == null) return [];
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > 32 * 1024 * 1024) return [];
            return JsonNode.Parse(File.ReadAllBytes(path)) as JsonObject ?? [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    internal JsonNode? Get(string key)
    {
        lock (gate) return values[key]?.DeepClone();
    }

    internal bool Contains(string key)
    {
        lock (gate) return values.ContainsKey(key);
    }

    internal void Set(string key, JsonNode? value)
    {
        lock (gate)
        {
            // Get and Set both clone, so no caller shares the stored tree. A null value keeps the
            // key with a JSON null, so Contains stays true; only Remove drops the key.
            values[key] = value?.DeepClone();
            Persist();
        }
    }

    internal void Remove(string key)
    {
        lock (gate)
        {
            if (!values.Remove(key)) return;
            Persist();
        }
    }

    /// <summary>
    /// Called only under the gate. IO and access failures are swallowed, so memory can run ahead of
    /// the file until a later write succeeds.
    /// </summary>
    void Persist()
    {
        if (path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".new";
            File.WriteAllText(temp, values.ToJsonString());
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
