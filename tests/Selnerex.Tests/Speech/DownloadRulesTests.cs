/*
 * Checks the model downloader's rules and its on-disk records. The rules cover merging byte ranges
 * and finding gaps, reading Content-Range and rate-limit headers, clamping waits and backoff,
 * naming failures and serialising progress states. The file tests check when a partial record, a
 * marker or a cleanup pass may trust what is on disk. Each file test works in a fresh temporary
 * folder that is deleted in finally, so every run starts empty.
 */
using System.Text.Json;
using Selnerex.Speech;

namespace Selnerex.Tests.Speech;

[TestClass]
public class DownloadRulesTests
{
    [TestMethod]
    public void RangesMergeAndLeaveTheRightGaps()
    {
        // Ranges are half-open start and end pairs. (5, 8) falls inside (0, 10), and the empty
        // (40, 40) and reversed (50, 45) are dropped. Because the ranges are half-open, inserting
        // (10, 20) closes the gap exactly.
        var ranges = new ByteRanges([(20, 30), (0, 10), (5, 8), (40, 40), (50, 45)]);
        CollectionAssert.AreEqual(new[] { (0L, 10L), (20L, 30L) }, ranges.Items.ToArray());
        ranges.Insert(10, 20);
        CollectionAssert.AreEqual(new[] { (0L, 30L) }, ranges.Items.ToArray(), "touching ranges merge");
        ranges.Insert(60, 70);
        // PrefixEnd is where the run starting at 0 ends, which is 30. Total adds up the lengths:
        // 30 + 10 = 40.
        Assert.AreEqual((30L, 40L), (ranges.PrefixEnd, ranges.Total));
        CollectionAssert.AreEqual(new[] { (30L, 60L), (70L, 100L) }, ranges.Gaps(100));
        // Clamped(65) cuts (60, 70) down to (60, 65) and leaves (0, 30) as it is.
        CollectionAssert.AreEqual(new[] { (0L, 30L), (60L, 65L) }, ranges.Clamped(65).Items.ToArray());
        // With nothing stored at byte 0, PrefixEnd is 0.
        Assert.AreEqual(0, new ByteRanges([(5, 9)]).PrefixEnd);
        // Pieces splits each range into chunks of at most 4 bytes. (0, 10) becomes 0-4, 4-8 and
        // 8-10, and (20, 23) stays a single piece.
        CollectionAssert.AreEqual(new[] { (0L, 4L), (4L, 8L), (8L, 10L), (20L, 23L) },
            ModelDownloadJob.Pieces([(0, 10), (20, 23)], 4));
    }

    /// <summary>
    /// The first and last bytes are inclusive, surrounding spaces are trimmed, and "*" gives a null
    /// total. A reversed range, "=" in place of the space, a number too large for a long, and a
    /// null header all give null.
    /// </summary>
    [DataTestMethod]
    [DataRow("bytes 0-99/1000", 0L, 99L, 1000L)]
    [DataRow(" bytes 5-5/* ", 5L, 5L, null)]
    [DataRow("bytes 10-5/20", null, null, null)]
    [DataRow("bytes=0-99/1000", null, null, null)]
    [DataRow("bytes 0-99999999999999999999/1", null, null, null)]
    [DataRow(null, null, null, null)]
    public void ContentRangeIsReadStrictly(string? header, long? first, long? last, long? total)
    {
        var parsed = ContentRange.Parse(header);
        Assert.AreEqual(first is null ? null : new ContentRange(first.Value, last!.Value, total), parsed);
    }

    [TestMethod]
    public void RateLimitWaitsAreReadAndClamped()
    {
        // The value after t= in the first argument wins, here 30. Without one the numeric second
        // argument is used, here 5. A date in the second argument gives null.
        Assert.AreEqual(30, RangeResponse.RetryAfterOf("default;r=0;t=30", "5"));
        Assert.AreEqual(5, RangeResponse.RetryAfterOf("reset=9", "5"));
        Assert.IsNull(RangeResponse.RetryAfterOf(null, "Wed, 21 Oct 2015 07:28:00 GMT"));
        var timings = new DownloadTimings();
        // ClampWait keeps a wait between 0 and 300 seconds. Backoff is 2 seconds after one
        // failure, 60 after four and 300 after five.
        Assert.AreEqual((300d, 0d, 60d), (timings.ClampWait(3600), timings.ClampWait(-1), timings.ClampWait(60)));
        Assert.AreEqual((2d, 60d, 300d), (timings.BackoffAfterFailures(1), timings.BackoffAfterFailures(4), timings.BackoffAfterFailures(5)));
    }

    [TestMethod]
    public void FailuresAreClassifiedByWhatTheyCarry()
    {
        // A fault is named by what the exception carries. A SourceFailure gives its own fault, a
        // transport failure gives its kind plus the HTTP status, an IOException gives "disk", and
        // an InvalidOperationException gives "connection".
        Assert.AreEqual("range", DownloadFault.Of(new SourceFailure(DownloadFault.Range)).LogText);
        Assert.AreEqual("http 503", DownloadFault.Of(new ModelTransportException(TransportFailure.Http, 503, 7)).LogText);
        Assert.AreEqual("timeout", DownloadFault.Of(new ModelTransportException(TransportFailure.Timeout, 0, null)).LogText);
        Assert.AreEqual("disk", DownloadFault.Of(new IOException()).LogText);
        Assert.AreEqual("connection", DownloadFault.Of(new InvalidOperationException()).LogText);
    }

    [TestMethod]
    public void ProgressStatesCrossTheWireByName()
    {
        // Every enum value must survive a round trip. States are written as lowercase names, and a
        // state value of "done" is rejected with a JsonException.
        foreach (var state in Enum.GetValues<ModelProgressState>())
        {
            var json = JsonSerializer.Serialize(new ModelProgress("en", 1, 2, state));
            Assert.AreEqual(state, JsonSerializer.Deserialize<ModelProgress>(json)!.State, json);
        }
        Assert.AreEqual("""{"model":"en","done":1,"total":2,"state":"connecting"}""",
            JsonSerializer.Serialize(new ModelProgress("en", 1, 2, ModelProgressState.Connecting)));
        Assert.ThrowsException<JsonException>(() => JsonSerializer.Deserialize<ModelProgress>("""{"model":"en","done":0,"total":0,"state":"done"}"""));
    }

    [TestMethod]
    public void PartialRecordIsTrustedOnlyForItsOwnFileAndLength()
    {
        var directory = Directory.CreateTempSubdirectory("selnerex-partial-").FullName;
        try
        {
            // The partial file holds only 300 bytes, so reading back cuts the recorded (0, 500) to
            // (0, 300) and drops (700, 800).
            File.WriteAllBytes(ModelPartial.PartialPath("m.bin", directory), new byte[300]);
            ModelPartial.Write("m.bin", "aa", 1000, new ByteRanges([(0, 500), (700, 800)]), directory);
            CollectionAssert.AreEqual(new[] { (0L, 300L) }, ModelPartial.Read("m.bin", "aa", 1000, directory)!.Items.ToArray(),
                "ranges past the partial's real length are cut");
            // Changing either the second or third argument makes Read return null. A sidecar that
            // is not valid JSON does the same.
            Assert.IsNull(ModelPartial.Read("m.bin", "bb", 1000, directory));
            Assert.IsNull(ModelPartial.Read("m.bin", "aa", 999, directory));
            File.WriteAllText(ModelPartial.SidecarPath("m.bin", directory), "{");
            Assert.IsNull(ModelPartial.Read("m.bin", "aa", 1000, directory));
        }
        finally { Directory.Delete(directory, true); }
    }

    [TestMethod]
    public void MarkerVouchesOnlyForTheSameRevisionChecksumAndStamp()
    {
        var directory = Directory.CreateTempSubdirectory("selnerex-marker-").FullName;
        try
        {
            var path = Path.Combine(directory, "m.bin");
            File.WriteAllBytes(path, new byte[10]);
            var file = new ModelFile("m.bin", 10, "ab");
            // The marker records each file's name, its checksum and a stamp taken from the file as
            // written.
            new ModelMarker { Revision = "en@1", Files = [new("m.bin", "ab", ModelMarker.Stamp.Of(path)!)] }.TryWrite(directory);
            var marker = ModelMarker.Read(directory)!;

            // TrustedStamp returns a stamp only when the revision, checksum and name all match and
            // the file's current stamp is unchanged.
            Assert.IsNotNull(marker.TrustedStamp(file, "en@1", path));
            Assert.IsNull(marker.TrustedStamp(file, "en@2", path));
            Assert.IsNull(marker.TrustedStamp(file with { Sha256 = "cd" }, "en@1", path));
            Assert.IsNull(marker.TrustedStamp(file with { Name = "other.bin" }, "en@1", path));
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
            Assert.IsNull(marker.TrustedStamp(file, "en@1", path), "a touched file is hashed again");

            // A marker file with version 2 reads back as null.
            File.WriteAllText(Path.Combine(directory, ModelMarker.FileName), """{"version":2,"revision":"en@1","files":[]}""");
            Assert.IsNull(ModelMarker.Read(directory));
        }
        finally { Directory.Delete(directory, true); }
    }

    [TestMethod]
    public void CleanUpRemovesStalePartialsAndKeepsLiveOnes()
    {
        var root = Directory.CreateTempSubdirectory("selnerex-clean-").FullName;
        try
        {
            // Make writes a one-character file, creating its folder first, and can backdate its
            // last-write time.
            string Make(string folder, string name, DateTime? at = null)
            {
                var path = Path.Combine(root, folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "x");
                if (at is { } time) File.SetLastWriteTimeUtc(path, time);
                return path;
            }
            var now = DateTime.UtcNow;
            var live = Make("en-0a1b2c3d", ".partial-a.bin");
            var liveSidecar = Make("en-0a1b2c3d", ".partial-a.bin.json");
            var orphan = Make("en-0a1b2c3d", ".partial-b.bin");
            var old = Make("en-0a1b2c3d", ".partial-c.bin", now.AddDays(-20));
            Make("en-0a1b2c3d", ".partial-c.bin.json", now.AddDays(-20));
            var temp = Make("en-0a1b2c3d", ".partial-a.bin.tmp-1");
            var model = Make("en-0a1b2c3d", "a.bin");
            var idle = Make("ru-11111111", ".partial-d.bin");
            Make("ru-11111111", ".partial-d.bin.json");
            var other = Make("Backup", ".partial-e.bin");

            // Only "en-0a1b2c3d" is passed as the folder being downloaded, with now as the
            // reference time. In that folder, a partial with its .json sidecar stays. A partial
            // without a sidecar, a twenty-day-old partial and a .tmp file go, while the finished
            // model file stays. The Backup folder is left alone.
            var removed = ModelStorage.CleanUp(root, new HashSet<string> { "en-0a1b2c3d" }, now);

            Assert.AreEqual(3, removed);
            CollectionAssert.AreEqual(new[] { true, true, false, false, false, true, true },
                new[] { live, liveSidecar, orphan, old, temp, model, other }.Select(File.Exists).ToArray());
            // The "ru-11111111" folder was not in the set, so it loses its partial and is removed.
            Assert.IsFalse(Directory.Exists(Path.GetDirectoryName(idle)), "a folder not being downloaded is left empty and removed");
        }
        finally { Directory.Delete(root, true); }
    }
}
