using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selnerex.Speech;

/// <summary>
/// Proof that every file of a model was downloaded, matched its published checksum and has
/// not changed since, so a complete-looking folder does not have to be hashed again.
///
/// Each entry stores the file's name, its checksum and its size, modified and creation times.
/// An entry is only trusted when the revision, name, checksum and size match the model and
/// the file still has the identical stamp.
/// </summary>
internal sealed class ModelMarker
{
    public const string FileName = ".selnerex-verified.json";
    public const string OpeningFileName = ".selnerex-opening";
    /// <summary>
    /// Read discards a marker of any other version, so raising this makes every model be hashed
    /// again.
    /// </summary>
    public const int CurrentVersion = 1;

    // More than five hundred files of up to a few hundred bytes each.
    private const int MaxBytes = 64 * 1024;

    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("revision")]
    public string Revision { get; set; } = "";

    [JsonPropertyName("files")]
    public List<Entry> Files { get; set; } = [];

    public sealed record Entry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("stamp")] Stamp Stamp);

    public sealed record Stamp(
        [property: JsonPropertyName("bytes")] long Bytes,
        [property: JsonPropertyName("mtime")] long MtimeTicks,
        [property: JsonPropertyName("ctime")] long CtimeTicks)
    {
        public static Stamp? Of(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // Directories and reparse points get no stamp, so a link put where a model file
                // belongs is never trusted.
                if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    return null;
                }
                // Both times are UTC ticks, so a change of time zone leaves an unchanged file's
                // stamp equal.
                return new Stamp(info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A missing, oversized or corrupt marker reads as no marker, so the model is verified
    /// again rather than trusted.
    /// </summary>
    public static ModelMarker? Read(string directory)
    {
        try
        {
            var info = new FileInfo(Path.Combine(directory, FileName));
            // An empty file or one over 64 KiB is rejected before any of it is read.
            if (!info.Exists || info.Length <= 0 || info.Length > MaxBytes)
            {
                return null;
            }
            var marker = JsonSerializer.Deserialize<ModelMarker>(File.ReadAllBytes(info.FullName));
            // A JSON null deserialises to null, and a marker of another version counts as missing.
            return marker is { Version: CurrentVersion } ? marker : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The stamp of a file the marker speaks for, identical to the one taken when its hash
    /// was checked, otherwise null. Anything else has to be measured again before use.
    /// </summary>
    public Stamp? TrustedStamp(ModelFile file, string revision, string path)
    {
        if (Version != CurrentVersion || Revision != revision)
        {
            return null;
        }
        // The first entry with this name wins; later duplicates are ignored.
        var entry = Files.FirstOrDefault(e => e.Name == file.Name);
        // Comparing the recorded size with the model's expected size rules out a stale entry
        // without touching the file.
        if (entry == null || entry.Sha256 != file.Sha256 || entry.Stamp.Bytes != file.Bytes)
        {
            return null;
        }
        var stamp = Stamp.Of(path);
        // Record equality compares size, write time and creation time together.
        return stamp != null && stamp == entry.Stamp ? stamp : null;
    }

    /// <summary>
    /// Whether this marker describes exactly the same revision and files as another one.
    /// </summary>
    public bool SameAs(ModelMarker? other) =>
        other != null && other.Revision == Revision && other.Files.SequenceEqual(Files);

    public void TryWrite(string directory)
    {
        // A fresh name per call keeps concurrent writers from sharing one temp file.
        var temp = Path.Combine(directory, $"{FileName}.tmp-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(this));
            // Writing beside the target and then moving over it means readers find the old marker
            // or the complete new one rather than a partly written file.
            File.Move(temp, Path.Combine(directory, FileName), overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // On failure any previous marker stays in place.
            ModelStorage.TryDelete(temp);
        }
    }

    public static void Remove(string directory) =>
        ModelStorage.TryDelete(Path.Combine(directory, FileName));

    /// <summary>
    /// Leaves a mark while a model is being opened, so an open that never finished can be
    /// recognised later. Creating the mark touches no model file, so the verified stamps still hold.
    /// </summary>
    public static void BeginOpen(string directory)
    {
        try
        {
            // Only the file's existence matters. If this write fails, the open is never flagged as
            // interrupted.
            File.WriteAllBytes(Path.Combine(directory, OpeningFileName), []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void EndOpen(string directory) =>
        ModelStorage.TryDelete(Path.Combine(directory, OpeningFileName));

    /// <summary>
    /// True while a mark from BeginOpen remains that EndOpen has not removed.
    /// </summary>
    public static bool OpenInterrupted(string directory) =>
        File.Exists(Path.Combine(directory, OpeningFileName));
}
