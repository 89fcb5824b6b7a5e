using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Selnerex.Updates;

namespace Selnerex.Tests.App;

[TestClass]
public class UpdateEngineTests
{
    /// <summary>Serves the feed and the package on 127.0.0.1: the feed with an ETag and 304 on a
    /// match, the package whole or from a Range.</summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly int Port;
        public string Feed = "";
        public byte[] Package = [];
        public readonly List<string> Requests = [];

        /// <summary>
        /// Picks a free port by briefly binding a TcpListener to port 0 and reading the port it
        /// got, then lets HttpListener listen on it. The serve loop runs on the thread pool until
        /// the listener is closed.
        /// </summary>
        public Server()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { c = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var req = c.Request;
                var range = req.Headers["Range"];
                // Records each request as its path, then the Range value, then "if" and the ETag
                // when present. An example is "/path bytes=100000- if "v1"", the form the tests
                // compare against.
                lock (Requests) Requests.Add(req.Url!.AbsolutePath + (range is null ? "" : " " + range) + (req.Headers["If-None-Match"] is { } tag ? " if " + tag : ""));
                byte[] body;
                if (req.Url!.AbsolutePath.EndsWith("appcast.json"))
                {
                    c.Response.Headers["ETag"] = "\"v1\"";
                    // A matching If-None-Match gets a bodyless 304, so a revalidation costs one
                    // request and no feed body.
                    if (req.Headers["If-None-Match"] == "\"v1\"") { c.Response.StatusCode = 304; c.Response.Close(); continue; }
                    body = Encoding.UTF8.GetBytes(Feed);
                }
                else if (range is not null)
                {
                    // Only an open-ended "bytes=N-" range is understood. For example,
                    // bytes=100000- on 300,000 bytes sends the last 200,000 as a 206 with
                    // Content-Range bytes 100000-299999/300000.
                    var from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                    body = Package[from..];
                    c.Response.StatusCode = 206;
                    c.Response.Headers["Content-Range"] = $"bytes {from}-{Package.Length - 1}/{Package.Length}";
                }
                else
                    body = Package;
                c.Response.ContentLength64 = body.Length;
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>Sends the feed's host to the test server.</summary>
    sealed class ToServer(int port) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Asserts each request targets the feed's host, then replaces scheme, host and port with
        /// the local server while keeping path and query.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Assert.AreEqual(UpdateFeed.Host, request.RequestUri!.Host);
            request.RequestUri = new Uri($"http://127.0.0.1:{port}{request.RequestUri.PathAndQuery}");
            return base.SendAsync(request, ct);
        }
    }

    readonly string temp = Path.Combine(Path.GetTempPath(), "selnerex-update-" + Guid.NewGuid().ToString("N"));
    readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly byte[] package = RandomNumberGenerator.GetBytes(300_000);
    readonly List<string> log = [];

    [TestCleanup]
    public void Cleanup()
    {
        signer.Dispose();
        // A missing folder is tolerated, since a test may fail before anything was written.
        try { Directory.Delete(temp, true); } catch (DirectoryNotFoundException) { }
    }

    /// <summary>A feed for 1.3.0 (build 20) whose win-x64 package is signed with the test's key.</summary>
    string SignedFeed()
    {
        // The hash is lowercase hex SHA-256 of the package. The signature is a DER-encoded ECDSA
        // SHA-256 signature over UpdateFeed.Statement built from the same values the JSON carries,
        // so the engine's rebuilt statement has to match it byte for byte.
        var url = UpdateFeed.Base + UpdateFeed.FileName("1.3.0", 20, "win-x64");
        var sha = Convert.ToHexStringLower(SHA256.HashData(package));
        var release = new UpdateRelease("1.3.0", 20, "win-x64", null!, "Fixes", "Исправления", new UpdateFile(url, package.Length, sha, ""));
        var signature = Convert.ToBase64String(signer.SignData(UpdateFeed.Statement(release), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return $$"""
            {"format":1,"version":"1.3.0","build":20,"notes":{"en":"Fixes","ru":"Исправления"},
             "files":{"win-x64":{"url":"{{url}}","size":{{package.Length}},"sha256":"{{sha}}","signature":"{{signature}}"} } }
            """;
    }

    WindowsUpdateEngine Engine(Server server, string exe, Func<string, string[], bool>? start = null, Action? quit = null)
    {
        // The engine gets the key as base64 SubjectPublicKeyInfo. Parse reports a problem through
        // its out value, which is null for a good key.
        var key = UpdateKey.Parse(Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()), out var off);
        Assert.IsNull(off);
        // The running copy is 1.2.0 build 10, below the feed's build 20, so the feed's release
        // counts as newer. Start defaults to success and Quit to nothing.
        return new WindowsUpdateEngine(new HttpClient(new ToServer(server.Port)), key, "1.2.0", 10, exe,
            Path.Combine(temp, "Updates"), log.Add) { Arch = "win-x64", Start = start ?? ((_, _) => true), Quit = quit };
    }

    /// <summary>
    /// The exe holds just "old", so a swap or a rollback can be told apart by its content.
    /// </summary>
    string OldExe()
    {
        var exe = Path.Combine(temp, "app", "Selnerex.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "old");
        return exe;
    }

    [TestMethod]
    public async Task FindsResumesVerifiesAndSwapsInTheUpdate()
    {
        using var server = new Server { Feed = SignedFeed(), Package = package };
        var exe = OldExe();
        // A download that died partway: the first 100,000 bytes are on disk.
        var partial = Path.Combine(temp, "Updates", UpdateFeed.FileName("1.3.0", 20, "win-x64") + ".partial");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        File.WriteAllBytes(partial, package[..100_000]);
        var starts = true;
        (string File, string[] Args)? started = null;
        var quit = false;
        var engine = Engine(server, exe, (f, a) => { started = (f, a); return starts; }, () => quit = true);
        var shown = new List<(string, bool, double?)>();
        engine.ReadyChanged += (v, d, p) => shown.Add((v, d, p));

        // Before any check nothing is downloaded, so there is nothing to install.
        Assert.IsFalse(engine.InstallUpdate(), "nothing is downloaded yet");
        await engine.CheckAsync(true);
        Assert.AreEqual(("1.3.0", false, (double?)null), engine.Ready);
        // The first event reports 0.33 because 100,000 of 300,000 bytes were already on disk.
        // After verification Ready holds the version with no download running and no progress.
        Assert.AreEqual(("1.3.0", true, (double?)0.33), shown[0], "the download starts from what was on disk");
        CollectionAssert.Contains(server.Requests, "/selnerex/windows/" + UpdateFeed.FileName("1.3.0", 20, "win-x64") + " bytes=100000-");

        // The next check revalidates the stored feed and downloads nothing again.
        await engine.CheckAsync(false);
        // Three requests in all: the feed, the ranged package, and the conditional feed answered
        // with 304.
        Assert.AreEqual("/selnerex/windows/appcast.json if \"v1\"", server.Requests[^1]);
        Assert.AreEqual(3, server.Requests.Count);
        Assert.AreEqual(("1.3.0", false, (double?)null), engine.Ready);

        // An updated copy that does not start is swapped back out.
        starts = false;
        // The swap happens, the start fails, and the old exe is put back without Quit being
        // called.
        Assert.IsFalse(engine.InstallUpdate());
        Assert.AreEqual("old", File.ReadAllText(exe));
        Assert.IsFalse(quit);

        starts = true;
        Assert.IsTrue(engine.InstallUpdate());
        CollectionAssert.AreEqual(package, File.ReadAllBytes(exe));
        // The replaced exe stays at OldPath. The new copy is started with relaunch arguments
        // carrying this process id and the version it replaced, and only then is Quit called.
        Assert.AreEqual("old", File.ReadAllText(UpdateInstaller.OldPath(exe)));
        Assert.AreEqual(exe, started!.Value.File);
        Assert.AreEqual(Environment.ProcessId, UpdateLaunch.AfterPid(started.Value.Args));
        Assert.AreEqual("1.2.0", UpdateLaunch.UpdatedFrom(started.Value.Args));
        Assert.IsTrue(quit);

        // The next launch sweeps the prior image.
        Engine(server, exe).AtLaunch();
        Assert.IsFalse(File.Exists(UpdateInstaller.OldPath(exe)));
    }

    [TestMethod]
    public async Task RefusesATamperedPackageAndAnUnsignedFeed()
    {
        var tampered = package.ToArray();
        // Flipping the last bit keeps the size but changes the SHA-256, so the failure is reported
        // as a hash mismatch.
        tampered[^1] ^= 1;
        using var server = new Server { Feed = SignedFeed(), Package = tampered };
        var exe = OldExe();
        var engine = Engine(server, exe);
        string? shown = "";
        engine.ReadyChanged += (v, _, _) => shown = v;
        await engine.CheckAsync(true);
        Assert.IsNull(engine.Ready);
        // ReadyChanged is raised with a null version once the bad download is discarded.
        Assert.IsNull(shown, "the page is told the failed download is gone");
        Assert.IsFalse(engine.InstallUpdate());
        Assert.AreEqual("old", File.ReadAllText(exe));
        CollectionAssert.Contains(log, "Updates: the download failed (sha256)");
        // Only the cached feed is left in Updates; neither the package nor a partial file
        // survives.
        CollectionAssert.AreEqual(new[] { UpdateFeedCache.FileName }, Directory.GetFiles(Path.Combine(temp, "Updates")).Select(Path.GetFileName).ToArray());

        // Signed with another key: refused before a byte of the package is read.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A second engine trusts a different key and uses its own folder, so it has no cached feed
        // or ETag and fetches the feed whole.
        var engine2 = new WindowsUpdateEngine(new HttpClient(new ToServer(server.Port)),
            UpdateKey.Parse(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()), out _), "1.2.0", 10, exe,
            Path.Combine(temp, "Other"), log.Add) { Arch = "win-x64" };
        // The good package is served again so that only the signature can fail.
        server.Package = package;
        var before = server.Requests.Count;
        await engine2.CheckAsync(true);
        Assert.IsNull(engine2.Ready);
        CollectionAssert.Contains(log, "Updates: the download failed (signature)");
        // The signature is checked against the feed entry, so a refusal costs only the feed
        // request.
        Assert.AreEqual(before + 1, server.Requests.Count, "only the feed was fetched");
    }
}
