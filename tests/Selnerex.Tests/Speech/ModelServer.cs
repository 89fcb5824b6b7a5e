using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Selnerex.Speech;
using Selnerex.Speech.Engines;

namespace Selnerex.Tests.Speech;

/// <summary>
/// Test helper: a small model host on 127.0.0.1 that answers HEAD with the size and GET with the
/// asked range, records every request, and can hold one range part-way until released.
/// </summary>
internal sealed class ModelServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stop = new();

    public ModelServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Base.AbsoluteUri);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri Base { get; }

    /// <summary>What the server sends for each file name.</summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();

    public ConcurrentQueue<(string Method, string Name, long From, long To)> Requests { get; } = new();

    /// <summary>The range that starts at From stops after Bytes of it until Release is set.</summary>
    public (long From, int Bytes)? Hold;

    public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The next GETs in turn: a status refuses the range; 206 sends Bytes of it, then drops the connection.</summary>
    public ConcurrentQueue<(int Status, int Bytes)> Faults { get; } = new();

    /// <summary>The most bytes one range is answered with; its Content-Range ends there.</summary>
    public int? MostPerRange;

    /// <summary>A transport handler that sends the hub's requests here instead.</summary>
    public HttpMessageHandler Handler() => new ToLocal(Base);

    private async Task ServeAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var name = Uri.UnescapeDataString(context.Request.Url!.Segments[^1]);
            if (!Files.TryGetValue(name, out var body))
            {
                response.StatusCode = 404;
                return;
            }
            if (context.Request.HttpMethod == "HEAD")
            {
                Requests.Enqueue(("HEAD", name, 0, body.Length - 1));
                response.ContentLength64 = body.Length;
                return;
            }
            var range = context.Request.Headers["Range"]!["bytes=".Length..].Split('-');
            long from = long.Parse(range[0]), to = Math.Min(long.Parse(range[1]), body.Length - 1);
            if (MostPerRange is { } most) to = Math.Min(to, from + most - 1);
            Requests.Enqueue(("GET", name, from, to));
            var fault = Faults.TryDequeue(out var next) ? next : ((int Status, int Bytes)?)null;
            response.StatusCode = fault?.Status ?? 206;
            if (response.StatusCode != 206) return;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
            response.ContentLength64 = to - from + 1;
            var output = response.OutputStream;
            if (fault is { } cut)
            {
                await output.WriteAsync(body.AsMemory((int)from, cut.Bytes));
                await output.FlushAsync();
                await Task.Delay(200);
                response.Abort();
                return;
            }
            var held = Hold is { } hold && hold.From == from ? hold.Bytes : -1;
            if (held >= 0)
            {
                await output.WriteAsync(body.AsMemory((int)from, held));
                await output.FlushAsync();
                await Release.Task.WaitAsync(TimeSpan.FromSeconds(30));
                from += held;
            }
            await output.WriteAsync(body.AsMemory((int)from, (int)(to - from + 1)));
        }
        catch (Exception)
        {
            // A client that went away mid-body.
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        Release.TrySetResult();
        listener.Close();
    }

    private sealed class ToLocal(Uri local) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            request.RequestUri = new Uri(local, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellation);
        }
    }
}

/// <summary>Test helper: an engine that answers with what it was given.</summary>
internal sealed class CountingEngine : ISpeechEngine
{
    public bool HasDeadline => false;

    public LocalTranscript? Decode(float[] samples, IReadOnlyList<string> languages, IReadOnlyList<string> hints, int? deadlineMs) =>
        new($" {samples.Length} samples ", languages.FirstOrDefault(), "first line\nsecond line");

    public void Dispose() { }
}
