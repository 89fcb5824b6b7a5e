/*
 * Validates the Windows appcast JSON and turns it into an UpdateRelease for one architecture.
 * Parse caps the byte size and parses with strict options. It then reads every field through
 * Props, Get, Str and Long, which throw UpdateFeedException with a short reason on a missing,
 * mistyped or duplicate value. Every files entry is checked, not only the caller's own, so one bad
 * package rejects the whole feed. Statement rebuilds from a parsed release the text its signature
 * covers.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selnerex.Updates;

/// <summary>The fetched feed is not usable.</summary>
public sealed class UpdateFeedException(string reason) : Exception(reason) { public string Reason => Message; }

/// <summary>Reads the Windows appcast.
/// One feed names both packages of a build: the same version, build and notes with an own
/// URL, size, SHA-256 and signature per architecture. Format 1, strict. Writes nothing.</summary>
public static class UpdateFeed
{
    /// <summary>
    /// Base ends with a slash, so a package URL is Base followed directly by the file name.
    /// </summary>
    public const string Host = "downloads.example", Base = "https://" + Host + "/selnerex/windows/";
    public const string Url = Base + "appcast.json";
    public const int Format = 1;
    public const int MaxFeedBytes = 65536;
    public const long MaxFileBytes = 1073741824;
    public const long MaxBuild = 999999999999999;
    public const int MaxNotes = 500;
    public static readonly string[] Archs = ["win-x64", "win-arm64"];
    public const string StatementHeader = "selnerex-windows-update/1";
    /// <summary>
    /// Each core number is 0 or has no leading zero and at most nine digits, and an optional
    /// pre-release of dot-separated identifiers may follow. Because the pattern ends in \z rather
    /// than $, a trailing newline is refused too.
    /// </summary>
    static readonly Regex VersionPattern = new(@"\A(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Two to four dotted groups of up to five digits, for example 10.0.19041.
    /// </summary>
    static readonly Regex OsPattern = new(@"\A[0-9]{1,5}(\.[0-9]{1,5}){1,3}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only lowercase hex matches, so a digest written in uppercase is refused.
    /// </summary>
    static readonly Regex HexPattern = new(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

    /// <summary>The release artifact's file name for a version, build and architecture.</summary>
    public static string FileName(string version, long build, string arch) => $"Selnerex-{version}-{build}-{arch}.exe";
    public static bool IsVersion(string text) => text is not null && text.Length <= 64 && VersionPattern.IsMatch(text);

    public static bool IsBuild(long build) => build > 0 && build <= MaxBuild;

    public static UpdateRelease? Parse(string json, string arch)
    {
        // The cap counts UTF-8 bytes, so non-ASCII notes use it up faster than their character
        // count suggests.
        if (Encoding.UTF8.GetByteCount(json) > MaxFeedBytes) throw new UpdateFeedException("size");
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        }
        catch (JsonException) { throw new UpdateFeedException("json"); }
        // Disposes the document when Parse leaves; every value kept is first read out as a string
        // or long.
        using var owned = document;
        var root = Props(owned.RootElement, "json");
        if (Long(root, "format", "format") != Format) throw new UpdateFeedException("format");
        var version = Str(root, "version", "version");
        if (!IsVersion(version)) throw new UpdateFeedException("version");
        var build = Long(root, "build", "build");
        if (!IsBuild(build)) throw new UpdateFeedException("build");
        string? minimumOS = null;
        // An absent minimumOS and a JSON null both leave it null; any other non-string value fails
        // the check below.
        if (root.TryGetValue("minimumOS", out var osElement) && osElement.ValueKind != JsonValueKind.Null)
        {
            minimumOS = osElement.ValueKind == JsonValueKind.String ? osElement.GetString() : null;
            if (minimumOS is null || !OsPattern.IsMatch(minimumOS)) throw new UpdateFeedException("minimumOS");
        }
        var notes = Props(Get(root, "notes", "notes"), "notes");
        var notesEn = Note(Str(notes, "en", "notes"));
        var notesRu = Note(Str(notes, "ru", "notes"));
        var files = Props(Get(root, "files", "files"), "files");
        if (files.Count == 0) throw new UpdateFeedException("files");
        UpdateRelease? own = null;
        foreach (var (name, entry) in files)
        {
            // Keys outside Archs fail the feed, while an arch argument with no entry of its own
            // just leaves own null, so Parse returns null.
            if (Array.IndexOf(Archs, name) < 0) throw new UpdateFeedException("arch");
            var file = Props(entry, "file");
            var url = Str(file, "url", "url");
            // Example: version 2.1.0, build 42 and key win-x64 require exactly Base +
            // "Selnerex-2.1.0-42-win-x64.exe", so a URL pointing anywhere else is refused.
            if (url != Base + FileName(version, build, name)) throw new UpdateFeedException("url");
            var size = Long(file, "size", "size");
            if (size <= 0 || size > MaxFileBytes) throw new UpdateFeedException("size");
            var sha = Str(file, "sha256", "sha256");
            if (!HexPattern.IsMatch(sha)) throw new UpdateFeedException("sha256");
            var signature = Str(file, "signature", "signature");
            if (!IsSignatureShape(signature)) throw new UpdateFeedException("signature");
            var release = new UpdateRelease(version, build, name, minimumOS, notesEn, notesRu, new UpdateFile(url, size, sha, signature));
            if (name == arch) own = release;
        }
        return own;
    }

    /// <summary>The exact bytes a release signs, the notes included. The notes hold no control
    /// characters, so a newline inside them cannot forge the lines after.</summary>
    public static byte[] Statement(UpdateRelease r) => Encoding.UTF8.GetBytes(string.Join("\n",
        StatementHeader, "version=" + r.Version, "build=" + r.Build.ToString(CultureInfo.InvariantCulture), "arch=" + r.Arch,
        "url=" + r.File.Url, "size=" + r.File.Size.ToString(CultureInfo.InvariantCulture), "sha256=" + r.File.Sha256,
        "minimumOS=" + r.MinimumOS, "notes.en=" + r.NotesEn, "notes.ru=" + r.NotesRu));

    /// <summary>
    /// Checks only the form: at most 100 characters that decode to 8 to 72 bytes. The cryptographic
    /// check happens in UpdateSignature.
    /// </summary>
    public static bool IsSignatureShape(string text)
    {
        var byteCount = text.Length;
        if (byteCount > 100 || byteCount == 0) return false;
        var buffer = new byte[100];
        return Convert.TryFromBase64String(text, buffer, out var length) && length is >= 8 and <= 72;
    }

    /// <summary>Whether this PC is below the release's minimum OS.</summary>
    public static bool NeedsNewerOS(UpdateRelease r, Version os) =>
        r.MinimumOS is not null && Version.TryParse(r.MinimumOS, out var need) && Normalize(os) < Normalize(need);

    static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    static string Note(string text)
    {
        if (text.Length > MaxNotes) throw new UpdateFeedException("notes");
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // Control characters and the line and paragraph separators are refused, so a note
            // cannot add lines to Statement.
            if (char.IsControl(ch) || ch is >= '\u2028' and <= '\u2029') throw new UpdateFeedException("notes");
            // A valid high-low pair is skipped as one unit; any surrogate still reached is
            // unpaired and refused.
            if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { i++; continue; }
            if (char.IsSurrogate(ch)) throw new UpdateFeedException("notes");
        }
        return text;
    }

    static Dictionary<string, JsonElement> Props(JsonElement e, string reason)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new UpdateFeedException(reason);
        // Ordinal keys keep en and EN distinct. TryAdd turns a repeated name into a duplicate
        // error instead of letting the last value win.
        var map = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in e.EnumerateObject())
            if (!map.TryAdd(property.Name, property.Value)) throw new UpdateFeedException("duplicate");
        return map;
    }

    static JsonElement Get(Dictionary<string, JsonElement> o, string key, string reason) => o.TryGetValue(key, out var v) ? v : throw new UpdateFeedException(reason);

    static string Str(Dictionary<string, JsonElement> o, string key, string reason) => Get(o, key, reason) is { ValueKind: JsonValueKind.String } v ? v.GetString()! : throw new UpdateFeedException(reason);

    /// <summary>
    /// Any number TryGetInt64 rejects, such as one too large for a long, fails the same way as a
    /// missing key.
    /// </summary>
    static long Long(Dictionary<string, JsonElement> o, string key, string reason) =>
        Get(o, key, reason) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : throw new UpdateFeedException(reason);
}
