using System.Text;

namespace Selnerex;

public static class Paths
{
    private static string? root;
    public static string Root
    {
        // The default is resolved lazily on first read. Assigning Root before that read redirects
        // every derived path.
        get => root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selnerex");
        set => root = value;
    }
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string History => Path.Combine(Root, "history.json");
    public static string Stats => Path.Combine(Root, "stats.json");
    public static string Recordings => Path.Combine(Root, "Recordings");
    public static string Logs => Path.Combine(Root, "Logs");
    public static string WebViewData => Path.Combine(Root, "WebView2");
    public static string Models => Path.Combine(Root, "Models");
    public static string Session => Path.Combine(Root, "session.bin");
    public static string State => Path.Combine(Root, "state.json");
    /// The install-source record (macOS InstallSource/state.json): which channel put this copy
    /// here, the reinstallable download, and when it was last seen outside a game — the server's
    /// rollout brake reads it through the device-bound report endpoint.
    public static string InstallState => Path.Combine(Root, "install.json");
    /// Downloaded update payloads (item 095): `…/Updates/{version}-{feed}/` holds the installer
    /// plus its verified tar. Nothing but what the updater hashed gets here.
    public static string Updates => Path.Combine(Root, "Updates");
}

/// DPAPI-free plain state: settings, history, and session are small local files. Secrets (device
/// secret, refresh token) live in the key store. Writes are atomic via a temp rename.
public static class Files
{
    public static void WriteAtomic(string path, string text) => WriteAtomic(path, Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// The temp file sits beside the target, so the move stays on one volume. Readers see the old
    /// file or the new one, never a partial write. A leftover ".tmp" from a crash is overwritten by
    /// the next write.
    /// </summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        // The path must include a directory part, because the null-forgiving operator hides a null
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, true);
    }
}

/// A serial background queue. The synchronous tap callback must never do disk or network work, so
/// producers post closures here; consumers (Core stores) enforce ordering once they adopt this.
public sealed class SerialQueue
{
    private readonly object gate = new();
    private Task last = Task.CompletedTask;

    public void Post(Action work)
    {
        // Each closure is chained on the previous task and runs after it even when that task
        // faulted. A throwing closure does not stop later ones.
        lock (gate) last = last.ContinueWith(_ => work(),
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// Blocks until every posted closure has run, or at most five seconds — shutdown's bounded
    /// drain, so the history flush cannot outlive the grace that said "flush everything".
    public void Flush()
    {
        Task pending;
        // Only work posted before this snapshot is waited for. Closures posted afterwards may
        // still be running when Flush returns.
        lock (gate) pending = last;
        // A timeout returns without throwing and leaves the work running. A fault in the last
        // closure surfaces as AggregateException and is ignored.
        try { pending.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}

/// Rotating log at LocalAppData/Selnerex/Logs/selnerex.log, rolled over once it passes 2 MB.
/// Every write is a queued append, so logging never reads the whole file.
public static class AppLog
{
    private const long MaxBytes = 2_000_000;
    private static readonly SerialQueue queue = new();

    public static void Write(string line)
    {
        // The timestamp is taken at the call, not when the queued append runs.
        var stamped = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}";
        queue.Post(() =>
        {
            try
            {
                Directory.CreateDirectory(Paths.Logs);
                var path = Path.Combine(Paths.Logs, "selnerex.log");
                // The size is checked before appending, so the file can exceed 2,000,000 bytes by
                // one line before it rolls.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    // The loop runs descending, .2→.3 then .1→.2, so no file is overwritten before
                    // it moves. The old .3 is replaced, which keeps at most three rolled files.
                    for (var i = 2; i >= 1; i--)
                    {
                        var older = Path.Combine(Paths.Logs, $"selnerex.{i}.log");
                        if (File.Exists(older)) File.Move(older, Path.Combine(Paths.Logs, $"selnerex.{i + 1}.log"), true);
                    }
                    File.Move(path, Path.Combine(Paths.Logs, "selnerex.1.log"), true);
                }
                File.AppendAllText(path, stamped);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
    }

    /// Runs every queued write before returning — quit tails with the exit marker and then
    /// flushes, so the last lines are on disk (the grace window is exactly for this).
    public static void Flush() => queue.Flush();
}
