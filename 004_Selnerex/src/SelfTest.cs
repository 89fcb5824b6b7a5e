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
    /// Any mode other than "verbatim" or "edit", including null, is counted as Dictation.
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
