/*
 * Runs LocalSpeech and ModelDownloads against an in-process ModelServer whose files, faults,
 * stalls and per-range caps each test sets, with engines that only count samples. Each test gets
 * its own temporary model root, and files are seeded random bytes listed by length and SHA-256.
 * Tests wait on the status or on recorded ModelProgress events, not on download tasks. They cover
 * a clean download and publish, a stopped download that resumes only its gaps, retries after
 * refused or cut-short ranges, and a file rejected for its checksum.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Selnerex.Speech;
using Selnerex.Speech.Engines;

namespace Selnerex.Tests.Speech;

[TestClass]
public class ModelDownloadTests
{
    private string root = "";

    [TestInitialize]
    public void Setup() => root = Directory.CreateTempSubdirectory("selnerex-models-").FullName;

    [TestCleanup]
    public void Cleanup()
    {
        // A delete that fails with IOException is ignored, leaving the folder behind instead of
        // failing the test.
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    private static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        // A fixed seed gives the same bytes on every run.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static ModelFile FileOf(string name, byte[] body) =>
        new(name, body.Length, Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant());

    /// <summary>
    /// Polls every 20 ms and fails once more than 20 seconds of waiting have passed.
    /// </summary>
    private static async Task Until(Func<bool> done, string what)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > 20_000) Assert.Fail("timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    [TestMethod]
    public async Task PrepareDownloadsPublishesMarksTranscribesAndDeletes()
    {
        using var server = new ModelServer();
        var encoder = Bytes(300_000, 1);
        var tokens = Bytes(1_000, 2);
        server.Files["encoder.int8.onnx"] = encoder;
        server.Files["tokens.txt"] = tokens;
        var model = new SpeechModel("en", "en", "test/en", "c0ffee",
            [FileOf("encoder.int8.onnx", encoder), FileOf("tokens.txt", tokens)]);
        var catalog = new ModelCatalog(root, [model]);
        var opened = new ConcurrentQueue<string>();
        await using var downloads = new ModelDownloads(server.Handler());
        await using var speech = new LocalSpeech(catalog, downloads,
            (directory, key) => { opened.Enqueue(directory); return new CountingEngine(); }, _ => true, keepsEngines: false);
        var events = new ConcurrentQueue<ModelProgress>();
        speech.ModelProgressChanged += events.Enqueue;

        speech.Prepare("en");
        await Until(() => speech.Status is "en:ready" or "en:failed", "the preparation");

        Assert.AreEqual("en:ready", speech.Status);
        var directory = catalog.DirectoryOf(model);
        Assert.IsTrue(ModelStorage.IsModelFolder(Path.GetFileName(directory)));
        CollectionAssert.AreEqual(encoder, File.ReadAllBytes(Path.Combine(directory, "encoder.int8.onnx")));
        CollectionAssert.AreEqual(tokens, File.ReadAllBytes(Path.Combine(directory, "tokens.txt")));
        Assert.AreEqual(0, Directory.GetFiles(directory, ".partial-*").Length, "partials and sidecars are gone once published");
        var marker = ModelMarker.Read(directory);
        Assert.IsNotNull(marker);
        Assert.AreEqual(model.Revision, marker.Revision);
        CollectionAssert.AreEquivalent(model.Files.Select(f => (f.Name, f.Sha256)).ToList(),
            marker.Files.Select(e => (e.Name, e.Sha256)).ToList());
        Assert.AreEqual(directory, opened.Single());
        Assert.IsTrue(speech.IsInstalled("en"));
        // The size is 300,000 + 1,000 bytes of model files plus the marker file itself. The last
        // progress event is Ready with 301,000 of 301,000 done, so progress does not count the
        // marker.
        Assert.AreEqual(new LocalModel("en", 301_000 + new FileInfo(Path.Combine(directory, ModelMarker.FileName)).Length, true),
            speech.ModelSizes().Single());
        Assert.IsTrue(events.Any(e => e.State == ModelProgressState.Downloading));
        var ready = events.Last();
        Assert.AreEqual((ModelProgressState.Ready, 301_000L, 301_000L), (ready.State, ready.Done, ready.Total));

        var transcript = await speech.TranscribeAsync(new float[1600], "en", ["en"], []);
        // The text, language and stats all come back from CountingEngine through LocalSpeech.
        Assert.AreEqual(("1600 samples", "en", "first line second line"), (transcript!.Text, transcript.Language, transcript.Stats));
        Assert.IsNotNull(transcript.Timing);

        // Delete returns null while the model is prepared. Once Prepare(null) has switched to
        // automatic, delete succeeds and returns the sizes with this model at 0 bytes and not
        // installed, and its folder is gone.
        Assert.IsNull(await speech.DeleteModelAsync("en"), "the model in use is not deleted");
        speech.Prepare(null);
        await Until(() => speech.Status == "automatic", "automatic");
        var sizes = await speech.DeleteModelAsync("en");
        Assert.AreEqual(new LocalModel("en", 0, false), sizes!.Single());
        Assert.IsFalse(Directory.Exists(directory));
    }

    [TestMethod]
    public async Task StoppedDownloadKeepsItsRangesAndResumesOnlyTheGaps()
    {
        using var server = new ModelServer();
        var body = Bytes(256 * 1024, 3);
        server.Files["ggml-large-v3-q5_0.bin"] = body;
        // The second piece stalls after 16 KiB, so the stop finds pieces 1, 3 and 4 whole.
        server.Hold = (64 * 1024, 16 * 1024);
        var model = new SpeechModel("full", "mul", "test/whisper", "feed", [FileOf("ggml-large-v3-q5_0.bin", body)]);
        var catalog = new ModelCatalog(root, [model]);
        // With files over 64 KiB split into 64 KiB pieces, the 256 KiB body is four pieces.
        var timings = new DownloadTimings { ParallelAbove = 64 * 1024, PieceBytes = 64 * 1024, FlushEvery = 1 << 30, ProgressEvery = 0 };
        await using var downloads = new ModelDownloads(new HttpModelTransport(server.Handler()), new ModelDownloadSettings(2), timings, _ => null, () => true);
        await using var speech = new LocalSpeech(catalog, downloads, (_, _) => new CountingEngine(), _ => true, keepsEngines: false);
        var events = new ConcurrentQueue<ModelProgress>();
        speech.ModelProgressChanged += events.Enqueue;

        Assert.AreEqual("started", speech.DownloadModel("full"));
        // 208 KiB is three whole pieces (192 KiB) plus the 16 KiB that got through before the
        // stall.
        await Until(() => events.Any(e => e.Done == 208 * 1024), "every byte but the held ones");
        Assert.AreEqual("stopped", speech.StopModelDownload("full"));
        await Until(() => events.Any(e => e.State == ModelProgressState.Paused), "the pause");

        var directory = catalog.DirectoryOf(model);
        var kept = ModelPartial.Read(model.Files[0].Name, model.Files[0].Sha256, body.Length, directory);
        // The partial keeps the first piece plus 16 KiB of the second (0 to 80 KiB) and the last
        // two pieces (128 to 256 KiB), and the file itself is not yet published.
        CollectionAssert.AreEqual(new[] { (0L, 80L * 1024), (128L * 1024, 256L * 1024) }, kept!.Items.ToArray());
        Assert.IsFalse(File.Exists(Path.Combine(directory, model.Files[0].Name)));

        var before = server.Requests.Count;
        speech.Prepare("full");
        await Until(() => speech.Status is "full:ready" or "full:failed", "the preparation");

        Assert.AreEqual("full:ready", speech.Status);
        // The resumed GET asks for bytes 81,920 to 131,071, the range end being inclusive, so only
        // the 48 KiB gap is fetched. The partial record is gone once the file is published.
        CollectionAssert.AreEqual(new[] { ("GET", "ggml-large-v3-q5_0.bin", 80L * 1024, 128L * 1024 - 1) },
            server.Requests.Skip(before).Where(r => r.Method == "GET").ToArray(), "only the gap is asked for again");
        CollectionAssert.AreEqual(body, File.ReadAllBytes(Path.Combine(directory, model.Files[0].Name)));
        Assert.IsNull(ModelPartial.Read(model.Files[0].Name, model.Files[0].Sha256, body.Length, directory));
    }

    [TestMethod]
    public async Task RefusedAndShortRangesAreAskedForAgainWithoutAWait()
    {
        using var server = new ModelServer();
        var body = Bytes(200_000, 5);
        server.Files["tokens.txt"] = body;
        // Two models share one served file, so each scenario downloads into its own folder from a
        // fresh start.
        var models = new[] { "en", "ru" }.Select(key => new SpeechModel(key, key, "test/" + key, "c0ffee", [FileOf("tokens.txt", body)])).ToList();
        var catalog = new ModelCatalog(root, models);
        await using var downloads = new ModelDownloads(server.Handler());
        await using var speech = new LocalSpeech(catalog, downloads, (_, _) => new CountingEngine(), _ => true, keepsEngines: false);
        var events = new ConcurrentQueue<ModelProgress>();
        speech.ModelProgressChanged += events.Enqueue;
        // Clears events and requests, starts the download and waits for Ready. It requires no
        // Failed or Waiting state on the way, so retries must happen without a pause, and the
        // published file must match the body.
        async Task Downloads(SpeechModel model)
        {
            events.Clear();
            server.Requests.Clear();
            Assert.AreEqual("started", speech.DownloadModel(model.Key));
            await Until(() => events.Any(e => e.State == ModelProgressState.Ready), model.Key);
            Assert.IsFalse(events.Any(e => e.State is ModelProgressState.Failed or ModelProgressState.Waiting), model.Key);
            CollectionAssert.AreEqual(body, File.ReadAllBytes(Path.Combine(catalog.DirectoryOf(model), "tokens.txt")));
        }

        // A refusal, 50 KB from the renewed URL before the connection drops, then a refusal again.
        server.Faults.Enqueue((403, 0));
        server.Faults.Enqueue((206, 50_000));
        server.Faults.Enqueue((403, 0));
        await Downloads(models[0]);

        // At most 120,000 bytes a range: the rest is asked for at once.
        server.MostPerRange = 120_000;
        await Downloads(models[1]);
        // 200,000 bytes at 120,000 a range take two GETs, one from 0 and one from 120,000.
        CollectionAssert.AreEqual(new[] { 0L, 120_000L }, server.Requests.Where(r => r.Method == "GET").Select(r => r.From).ToArray());
    }

    [TestMethod]
    public async Task FileFailingItsChecksumTwiceIsNotPublished()
    {
        using var server = new ModelServer();
        var body = Bytes(50_000, 4);
        var model = new SpeechModel("en", "en", "test/en", "c0ffee", [FileOf("tokens.txt", body)]);
        // The byte is flipped after the checksum is taken, so what the server sends can never
        // match it.
        body[100] ^= 0xFF;
        server.Files["tokens.txt"] = body;
        var catalog = new ModelCatalog(root, [model]);
        await using var downloads = new ModelDownloads(server.Handler());
        await using var speech = new LocalSpeech(catalog, downloads, (_, _) => new CountingEngine(), _ => true, keepsEngines: false);
        var events = new ConcurrentQueue<ModelProgress>();
        speech.ModelProgressChanged += events.Enqueue;

        Assert.AreEqual("started", speech.DownloadModel("en"));
        await Until(() => events.Any(e => e.State == ModelProgressState.Failed), "the failure");

        // The last Failed event names checksum as its error.
        Assert.AreEqual("checksum", events.Last(e => e.State == ModelProgressState.Failed).Error);
        CollectionAssert.AreEqual(new[] { 0L, 0L }, server.Requests.Where(r => r.Method == "GET").Select(r => r.From).ToArray(),
            "the second try starts over from the first byte");
        var directory = catalog.DirectoryOf(model);
        Assert.AreEqual(0, Directory.GetFiles(directory).Length, "neither the file nor its partial stays");
        Assert.IsFalse(speech.IsInstalled("en"));
    }
}
