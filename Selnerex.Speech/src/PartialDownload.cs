using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selnerex.Speech;

/// <summary>
///     Disjoint ascending <c>[start,end)</c> disk ranges of one partial file.
/// </summary>
/// <remarks>
///     This is the disk's map, and nothing else is: every adopt/discard decision that used to
///     be a single <c>HighWater</c> prefix number now asks <see cref="PrefixEnd" />, which is
///     the same number for any partial that only ever grew forward.
/// </remarks>
internal sealed class ByteRanges
{
    /// <summary>
    /// Invariant: entries are sorted by Start, non-empty, and neither overlap nor touch. Insert is
    /// the only writer.
    /// </summary>
    private readonly List<(long Start, long End)> ranges = new();

    public ByteRanges()
    {
    }

    public ByteRanges(IEnumerable<(long, long)> items)
    {
        // Each item goes through Insert, so unsorted, overlapping or empty input comes out
        // normalised.
        foreach (var (start, end) in items) Insert(start, end);
    }

    public IReadOnlyList<(long Start, long End)> Items => ranges;

    /// <summary>
    ///     Merges one range in, coalescing every neighbour it overlaps or touches. Empty and
    ///     inverted inserts do nothing, which is what keeps the sidecar reader simple.
    /// </summary>
    public void Insert(long start, long end)
    {
        if (end <= start) return;

        var next = (start, end);
        var merged = new List<(long, long)>(ranges.Count + 1);
        var placed = false;

        // Touching ranges merge because the comparisons are strict: {[0,10),[20,30)} plus [10,20)
        // gives {[0,30)}.
        foreach (var range in ranges)
            if (range.End < next.start)
            {
                merged.Add(range);
            }
            else if (range.Start > next.end)
            {
                if (!placed)
                {
                    merged.Add(next);
                    placed = true;
                }

                merged.Add(range);
            }
            else
            {
                next = (Math.Min(range.Start, next.start), Math.Max(range.End, next.end));
            }

        // The new or widened range goes last when no later range lay beyond it.
        if (!placed) merged.Add(next);

        ranges.Clear();
        ranges.AddRange(merged);
    }

    /// <summary>
    /// Because of the invariant, no byte is counted twice.
    /// </summary>
    public long Total => ranges.Sum(r => r.End - r.Start);

    /// <summary>The contiguous prefix, which is what adoption and resume still need.</summary>
    public long PrefixEnd => ranges.Count > 0 && ranges[0].Start == 0 ? ranges[0].End : 0;

    /// <summary>
    ///     The stretches of <c>[0,size)</c> that no kept range covers.
    /// </summary>
    public List<(long Start, long End)> Gaps(long size)
    {
        // For example, size 300 with {[0,100),[200,250)} gives [(100,200),(250,300)]. An empty set
        // gives [(0,300)], and ranges at or past size are ignored.
        var result = new List<(long, long)>();
        long cursor = 0;
        foreach (var (start, end) in ranges)
        {
            if (start >= size) break;
            if (start > cursor) result.Add((cursor, start));
            cursor = Math.Max(cursor, end);
        }

        if (cursor < size) result.Add((cursor, size));
        return result;
    }

    /// <summary>
    /// Ranges starting at or past size are dropped and the rest are cut at size. With size 150,
    /// {[0,100),[120,200),[300,400)} becomes {[0,100),[120,150)}.
    /// </summary>
    public ByteRanges Clamped(long size) => new(ranges
        .Where(r => r.Start < size)
        .Select(r => (r.Start, Math.Min(r.End, size))));

    /// <summary>
    /// The copy is rebuilt through Insert and shares no list with this one.
    /// </summary>
    public ByteRanges Copy() => new(ranges);
}

/// <summary>
///     The sidecar beside a partial: its disk ranges, written atomically after
///     every verified piece. It lives beside the partial and never in the provider tree — one
///     <c>AddMissingModels</c> call and it is tracked instead of adopted.
/// </summary>
/// <remarks>
///     <para>
///         Advisory by reaffirmation: it brings its own name and digest, a mismatch is treated
///         as no sidecar, and every offset it names is clamped to the actual partial length
///         before anything uses it. A stale sidecar can only repeat work already priced, never
///         skip an unverified byte.
///     </para>
/// </remarks>
internal sealed class ModelPartial
{
    public const int CurrentVersion = 1;
    public const string Prefix = ".partial-";
    public const string SidecarSuffix = ".json";

    /// <summary>
    /// The 1 MiB cap is checked before the whole sidecar is read into memory.
    /// </summary>
    private const int MaxBytes = 1024 * 1024;

    [JsonPropertyName("version")] public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("name")] public string Name { get; set; } = "";

    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";

    /// <summary>The body's length as opened; the partial's length is re-read rather than trusted.</summary>
    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }

    [JsonPropertyName("ranges")] public List<long[]> RangeList { get; set; } = new();

    [JsonIgnore]
    public ByteRanges Ranges
    {
        // Malformed entries are skipped: not a pair, a negative start, or an empty or inverted
        // range. Each get builds a new ByteRanges, so edits to it reach RangeList only when
        // assigned back.
        get => new(RangeList.Where(p => p.Length == 2 && p[0] >= 0 && p[0] < p[1]).Select(p => (p[0], p[1])));
        set => RangeList = value.Items.Select(r => new[] { r.Start, r.End }).ToList();
    }

    /// <summary>
    /// For example, "m.bin" gives ".partial-m.bin", and its sidecar is ".partial-m.bin.json".
    /// </summary>
    public static string PartialPath(string name, string directory) => Path.Combine(directory, Prefix + name);

    public static string SidecarPath(string name, string directory) =>
        Path.Combine(directory, Prefix + name + SidecarSuffix);

    /// <summary>
    ///     The sidecar's ranges clamped to the partial's actual length, or <c>null</c> when the
    ///     sidecar or the partial is missing, unreadable, or does not match the name, digest,
    ///     version and body size asked for.
    /// </summary>
    public static ByteRanges? Read(string name, string sha256, long bytes, string directory)
    {
        // Only IO, access and JSON failures read as no sidecar; any other exception propagates.
        try
        {
            var sidecar = new FileInfo(SidecarPath(name, directory));
            var partial = new FileInfo(PartialPath(name, directory));

            // An empty sidecar, a sidecar over the cap, or a missing partial gives null.
            if (!sidecar.Exists || sidecar.Length is <= 0 or > MaxBytes || !partial.Exists) return null;

            var value = JsonSerializer.Deserialize<ModelPartial>(File.ReadAllBytes(sidecar.FullName));

            // A null deserialization fails the version test. Ranges are clamped to the smaller of
            // the expected size and the partial's real length: [0,500) with a 300-byte partial
            // becomes [0,300).
            return value?.Version != CurrentVersion || value.Name != name || value.Sha256 != sha256 || value.Bytes != bytes
                ? null
                : value.Ranges.Clamped(Math.Min(bytes, partial.Length));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Rewrites the sidecar atomically: a reader sees the old ranges or the new ones, never
    ///     a torn mix. A failed write removes its temporary file and is raised to the caller.
    /// </summary>
    public static void Write(string name, string sha256, long bytes, ByteRanges ranges, string directory)
    {
        var value = new ModelPartial { Name = name, Sha256 = sha256, Bytes = bytes, Ranges = ranges };
        var destination = SidecarPath(name, directory);
        // The Guid suffix gives each write its own temporary file in the same directory as the
        // destination.
        var temporary = Path.Combine(directory, Prefix + name + ".tmp-" + Guid.NewGuid().ToString("N"));

        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value));
            // Overwrite is true, so an existing sidecar is replaced in one move.
            File.Move(temporary, destination, true);
        }
        catch
        {
            ModelStorage.TryDelete(temporary);
            throw;
        }
    }

    /// <summary>Both pieces of a discarded partial go together, here and only here.</summary>
    public static void Remove(string name, string directory)
    {
        ModelStorage.TryDelete(PartialPath(name, directory));
        ModelStorage.TryDelete(SidecarPath(name, directory));
    }
}
