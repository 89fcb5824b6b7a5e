using System.Text;
using System.Text.Json.Nodes;
using Selnerex.Bridge;
using Selnerex.Model;
using Selnerex.Platform;
using Selnerex.Shell;

namespace Selnerex;

/// <summary>
/// macOS CLI parity: `--self-test` / `--diagnostics` exercise the services and bridges
/// the original covers with CLI self-tests, without opening any window.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Returns 0 only when every check passed and 1 otherwise. A null output prints the JSON report
    /// to the console; otherwise it goes to that file.
    /// </summary>
    public static int Run(string? output)
    {
        var checks = new JsonObject();
        var ok = true;
        // A check that throws counts as failed and records the exception type under name +
        // "Error". Any single false result makes the run exit with 1.
        void Test(string name, Func<bool> test)
        {
            bool value;
            try { value = test(); }
            catch (Exception e) { value = false; checks[name + "Error"] = e.GetType().Name; }
            checks[name] = value;
            ok &= value;
        }

        var temp = Path.Combine(Path.GetTempPath(), "selnerex-selftest-" + Guid.NewGuid().ToString("N"));
        // This is set before any check, so every store path below resolves under the throwaway
        // directory instead of the user's data.
        Paths.Root = temp;
        Test("settingsRoundTrip", () =>
        {
            var settings = new Settings();
            settings.Apply(new JsonObject
            {
                ["languages"] = new JsonArray("RU", "en", "xx1", "en"),
                ["words"] = new JsonArray(" Slack ", "slack"),
                ["onboardingStep"] = 9,
            });
            // The check goes through serialized text rather than the object, so parsing of what
            // was written is covered too. It expects languages lowercased with "xx1" and the
            // repeated "en" dropped, words trimmed with the case-only duplicate collapsed to the
            // first, and step 9 coming back as 0.
            var back = Settings.FromJson(JsonNode.Parse(settings.ToJson().ToJsonString())!.AsObject());
            return back.Languages.SequenceEqual(new[] { "ru", "en" })
                && back.Words.SequenceEqual(new[] { "Slack" })
                && back.OnboardingStep == 0
                && back.SameAs(settings);
        });
        // Interface language: stored and validated; the next-run badge resolves from it once
        // (`AfterDataDeleted` resets the choice and the recorded value together, like the host
        // does at reset and at login sign-out).
        Test("interfaceLanguage", () =>
        {
            var s = new Settings();
            if (s.NativeLanguage("ru") != "ru") return false;     // auto: dictation's own pick
            s.Apply(new JsonObject { ["interfaceLanguage"] = "de" });
            var back = Settings.FromJson(s.ToJson());
            back.Apply(new JsonObject { ["interfaceLanguage"] = "invalid" });   // validated → ignored
            return back.InterfaceLanguage == "de" && back.NativeLanguage("ru") == "en"
                && back.AfterDataDeleted().InterfaceLanguage == "auto";
        });
        Test("history", () =>
        {
            // The second instance reads the same file path, so Flush must have written
            // synchronously by the time it is constructed.
            var store = new HistoryStore(Path.Combine(temp, "history.json"), true, "latest500");
            store.Append(new HistoryItem { Clean = "one two three", Raw = "one two three", Inserted = true });
            store.Flush();
            // Same shape as the Mac store test: a fresh instance reads what was flushed and the
            // today counter sees it — not just that the file exists.
            var again = new HistoryStore(Path.Combine(temp, "history.json"), true, "latest500");
            return again.Items.Count == 1 && again.WordsToday() == 3;
        });
        Test("roles", () =>
            Bridge.Bridge.Allows("window", "getStats") && !Bridge.Bridge.Allows("onboarding", "billingStatus")
            && Bridge.Bridge.Receives("submenu", "settings") && !Bridge.Bridge.Receives("plans", "historyAdded"));
        Test("updateRoles", () =>
            Bridge.Bridge.Allows("window", "installUpdate") && Bridge.Bridge.Allows("main", "installUpdate")
            && !Bridge.Bridge.Allows("onboarding", "installUpdate") && !Bridge.Bridge.Allows("submenu", "installUpdate")
            && Bridge.Bridge.Receives("window", "updateReady") && Bridge.Bridge.Receives("main", "updateReady")
            && !Bridge.Bridge.Receives("onboarding", "updateReady") && !Bridge.Bridge.Receives("plans", "updateReady"));
        // The Settings model download: only the settings window may start or stop it — health
        // reaches every surface, but a stray page must not download multi-GB files.
        Test("modelRoles", () =>
            Bridge.Bridge.Allows("window", "downloadModel") && Bridge.Bridge.Allows("window", "stopModelDownload")
            && !Bridge.Bridge.Allows("main", "downloadModel") && !Bridge.Bridge.Allows("onboarding", "stopModelDownload")
            && !Bridge.Bridge.Allows("submenu", "downloadModel"));
        Test("updateKey", () => AppHost.PinnedUpdateKey() != null);
        // macOS CLI parity: `--diagnostics` reports what the engine asked the server — the version
        // the server resolved (or could not) and the feed age the banner reads.
        checks["updates"] = AppHost.UpdatesDescription();
        Test("holdMachine", () =>
        {
            var machine = new Input.HoldMachine();
            // The gaps here are a release 0.1 after the press and a second press 0.2 after the
            // release. They must read as start, release, then double tap.
            var first = machine.Handle(Input.HoldMachine.InputKind.KeyDown, 0);
            var release = machine.Handle(Input.HoldMachine.InputKind.KeyUp, 0.1);
            var second = machine.Handle(Input.HoldMachine.InputKind.KeyDown, 0.3);
            return first[0].Kind == Input.HoldMachine.OutputKind.Press
                && release[0].Kind == Input.HoldMachine.OutputKind.Release
                && second[0].Kind == Input.HoldMachine.OutputKind.DoubleTap;
        });
        Test("instructionRule", () =>
            new InstructionShortcut("KeyT", true, true, false, false).Problem == null
            && new InstructionShortcut("KeyV", false, true, false, true).Problem == "reserved"
            && new InstructionShortcut("KeyT", true, false, false, false).Problem == "needsModifiers");
        Test("webBundle", () => File.Exists(Path.Combine(WebHost.WebRoot, "index.html")));
        Test("sounds", () =>
        {
            return File.Exists(Path.Combine(AppContext.BaseDirectory, "sounds", "start.wav"));
        });
        // The runtime version and microphone count are reported only. They never affect ok or the
        // exit code.
        if (OperatingSystem.IsWindows())
        {
            checks["webView2"] = WebHost.RuntimeVersion() ?? "missing";
            checks["microphones"] = Microphones.List().Count;
        }
        checks["ok"] = ok;
        // Cleanup is best effort. A directory that cannot be deleted is left behind and does not
        // change the result.
        try { Directory.Delete(temp, true); } catch { }
        var text = checks.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        if (output == null) Console.WriteLine(text);
        else File.WriteAllText(output, text);
        return ok ? 0 : 1;
    }
}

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
    /// Downloaded update payloads: `…/Updates/{version}-{feed}/` holds the installer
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

/// Maps the shared daily-stats store onto its unchanged on-disk format (shared with macOS): the
/// rule and counters live in `Selnerex.Core.Text.DailyStatsStore`, this class only supplies the
/// state path and the host's write-failure logging.
public sealed class StatsAdapter : Selnerex.Bridge.IStats
{
    private readonly Selnerex.Core.Text.DailyStatsStore store;

    public StatsAdapter(string historyPath, IEnumerable<HistoryItem> history, IReadOnlyList<string> languages)
    {
        store = new(Selnerex.Core.Text.DailyStatsStore.PathNextTo(historyPath), null, AppLog.Write);
        // Same ratchet as macOS: a delivered-history backfill can only add un-recorded items.
        store.Backfill(history.Select(Item), languages);
    }

    /// The full `{ "days": [...] }` state — stats.html shows this window's range client-side, so
    /// the response carries the whole loaded history.
    public JsonArray Days() => (store.Stats.ToJson()["days"] as JsonArray)?.DeepClone() as JsonArray ?? new JsonArray();

    public void Record(HistoryItem item, IReadOnlyList<string> languages) => store.Record(Item(item), languages);
    public void Reset() => store.Reset();
    public void Flush() => store.Flush();

    /// <summary>
    /// Any mode other than "verbatim" or "edit", including null, is counted as Clean.
    /// </summary>
    private static Selnerex.Core.Text.StatsItem Item(HistoryItem i) => new(
        i.Date, i.BundleID, i.Clean, i.Raw,
        i.Mode switch
        {
            "verbatim" => Selnerex.Core.Text.DictationMode.Verbatim,
            "edit" => Selnerex.Core.Text.DictationMode.Edit,
            _ => Selnerex.Core.Text.DictationMode.Clean,
        },
        i.Seconds);
}
