using System.Media;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Selnerex.Audio;
using Selnerex.Model;
using Selnerex.Platform;

namespace Selnerex.Dictation;

/// <summary>
/// The dictation side of the app: the controller and its keys, the hotkeys,
/// the last dictation, hands-free, key capture and the mic test.
/// </summary>
public sealed class DictationHub : IDisposable
{
    private readonly Func<Settings> settings;
    private readonly Bridge.Bridge bridge;
    public DictationController Controller { get; }

    /// <summary>Id and clean text of the dictation the last press inserted. Not the
    /// newest history entry: that is not always this one (an error, a kept recording).
    /// Never restored from disk: the id would not match and re-inserting would mislabel.</summary>
    private (string Id, string Clean)? last;

    private readonly HotKeys hotKeys = new();

    /// <summary>Role whose capture is running; null when no key is being captured.</summary>
    private string? captureRole;
    private DispatcherTimer? captureTimeout;

    /// <summary>Role that owns the microphone test right now, if any.</summary>
    private string? micTestRole;
    private readonly LevelCheck levelCheck = new();
    private DispatcherTimer? pruneTimer;

    public DictationHub(DictationController controller,
        Func<Settings> settings, Bridge.Bridge bridge)
    {
        Controller = controller;
        this.settings = settings;
        this.bridge = bridge;
        hotKeys.Pressed += OnHotKey;

        // Dictated may fire for a press that inserted nothing, so an unsent edit leaves the
        // previous last dictation in place.
        controller.Dictated += (item, tryResult) =>
        {
            bridge.AddHistory(item);
            // An edit only becomes the last dictation when it was inserted. Every other mode
            // replaces it.
            if (item.Mode != "edit" || item.Inserted) last = (item.Id, item.Clean);
            bridge.TryDictation(tryResult);
        };
        controller.KeepRecording += (id, wav) => Recordings.Save(id, wav,
            () => bridge.RecordingChanged(id, true));
        controller.Keys.Captured += OnCaptured;
        controller.Keys.HoldKeyChanged += down =>
            bridge.Send(Bridge.Bridge.Event("holdKey", ("down", down)), "onboarding");
        levelCheck.Reading += (level, reason) =>
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (micTestRole is null) return;
                var meterEvent = Bridge.Bridge.Event("micLevel", ("level", Math.Round(level, 3)));
                if (reason is not null) meterEvent["reason"] = reason;
                bridge.Send(meterEvent, micTestRole);
            });
    }

    public void Start()
    {
        Controller.Start();
        hotKeys.Start();
        RegisterInstructionKeys();
        // One pass on start, then on a slow clock for as long as the app runs.
        PruneRecordings();
        pruneTimer = new(Recordings.PruneEvery, DispatcherPriority.Background, (_, _) =>
            PruneRecordings(), Application.Current.Dispatcher);
        pruneTimer.Start();
    }

    private void PruneRecordings() =>
        Recordings.Prune(bridge.History, id => bridge.RecordingChanged(id, false));

    /// <summary>Reacts to a settings write: forgets the last dictation when history
    /// is off and registers the instruction keys again when they changed.</summary>
    public void SettingsChanged(Settings now, Settings before)
    {
        Controller.SettingsChanged(now);
        // Turning history off also drops the last dictation, so Last paste cannot reach text the
        // user asked not to keep.
        if (!now.SaveHistory) last = null;
        if (!SameKeys(now.Instructions, before.Instructions))
            RegisterInstructionKeys();
    }

    /// <summary>
    /// Only the keys are compared, in order. A change to anything else in an instruction does not
    /// register the keys again.
    /// </summary>
    private static bool SameKeys(List<SavedInstruction> a, List<SavedInstruction> b) =>
        a.Select(i => i.Key).SequenceEqual(b.Select(i => i.Key));

    private void RegisterInstructionKeys()
    {
        var failed = hotKeys.SetInstructions(settings().Instructions);
        bridge.Send(Bridge.Bridge.Event("instructionKeys",
            ("failed", new JsonArray([.. failed.Select(k => (JsonNode)k.ToJson())]))));
    }

    /// <summary>Instruction shortcuts that are still not registered, for the
    /// page that just opened.</summary>
    public JsonArray InstructionKeysFailed() =>
        [.. hotKeys.Failed.Select(k => (JsonNode)k.ToJson())];

    /// <summary>Global shortcuts: the three last-dictation keys, then one per saved
    /// instruction from id 100 on.</summary>
    private void OnHotKey(int id)
    {
        if (id == 1) RunLast(paste: true, "shortcut");
        else if (id == 2) RunLast(paste: false, "shortcut");
        else if (id == 3) RunLast(paste: true, "shortcut", asSaid: true);
        else if (id - 100 is var index && index >= 0 &&
                 settings().Instructions is var saved && index < saved.Count)
            Controller.RunInstruction(saved[index]);
    }

    /// <summary>Whether there is a last dictation (or a cancelled one to restore),
    /// with a short preview of its text.</summary>
    /// <remarks>Only local state is read here, transcript text is never logged</remarks>
    public JsonObject LastDictationState()
    {
        var last = Current();
        var state = new JsonObject
        {
            ["available"] = last is not null || Controller.HasRestorable,
        };
        if (last is { } l) state["preview"] = l.Clean.Length > 40 ? l.Clean[..40] : l.Clean;
        return state;
    }

    /// <summary>The dictation Last paste refers to, found once: a last dictation the
    /// setting no longer keeps is not something Last paste may read either.</summary>
    private (string Id, string Clean)? Current()
    {
        if (!settings().SaveHistory || last is not { } l) return null;
        // A last dictation whose history entry was deleted counts as gone.
        return bridge.History.Item(l.Id) is null ? null : l;
    }

    /// <summary>Pastes or copies the last dictation. As said, it uses the stored raw
    /// text, with the clean text as the fallback.</summary>
    /// <param name="paste">False copies instead of pasting.</param>
    /// <param name="source">Where the request came from, for the log.</param>
    public void RunLast(bool paste, string source,
        bool asSaid = false)
    {
        // A paste first restores a cancelled dictation that is waiting.
        if (paste && !asSaid && Controller.HasRestorable)
        {
            Controller.RestoreCancelled();
            AppLog.Write("Last dictation: paste (" + source + ") → restored a cancelled dictation");
            return;
        }
        if (Current() is not (var id, var clean))
        {
            SystemSounds.Beep.Play();
            AppLog.Write($"Last dictation: {(paste ? "paste" : "copy")} ({source}) unavailable");
            return;
        }
        // "As said" falls back to the clean text when the entry has no raw text.
        var text = asSaid ? bridge.History.Item(id)?.Raw ?? clean
            : clean;
        if (paste)
            // The log line waits for the insert's outcome.
            Controller.InsertAgain(text).ContinueWith(t =>
                AppLog.Write($"Last dictation: paste ({source}) → {t.Result.Kind}, {text.Length} chars"),
                TaskScheduler.FromCurrentSynchronizationContext());
        else if (Clip.SetText(text, false))
        {
            Controller.ShowCopied();
            AppLog.Write($"Last dictation: copy ({source}) done, {text.Length} chars");
        }
        else
        {
            SystemSounds.Beep.Play();
            AppLog.Write($"Last dictation: copy ({source}) failed (clipboard busy)");
        }
    }

    /// <summary>Starts a hands-free session.</summary>
    public void StartHandsFree() => Controller.StartHandsFree();

    /// <summary>Shows that a word was learned.</summary>
    public void ShowLearned(string word) => Controller.ShowLearned(word);

    public void ForgetLast() => last = null;

    /// <summary>Turns key capture on/off for the page asking. Returns the new state
    /// ("on" or "off"), "noKeyTap" if the key tap is not running, or "busy" while
    /// dictation is not idle.</summary>
    public string KeyCapture(bool on, string role)
    {
        if (!on)
        {
            // Only the page that started the capture can stop it. Any other page still gets "off".
            if (captureRole == role) StopCapture();
            return "off";
        }
        if (!Controller.Keys.IsRunning) return "noKeyTap";
        if (!Controller.IsIdle) return "busy";
        captureRole = role;
        Controller.Keys.SetCapture(true);
        // A second request replaces the previous timer and owner, so the earlier page stops
        // getting capture events.
        captureTimeout?.Stop();
        captureTimeout = new(TimeSpan.FromSeconds(10), DispatcherPriority.Normal, (_, _) =>
        {
            // The page may have closed without sending its off: release here
            // so a forgotten capture cannot set the dictation key silently.
            Send(new JsonObject { ["kind"] = "cancelled" });
            StopCapture();
        }, Application.Current.Dispatcher);
        captureTimeout.Start();
        return "on";
    }

    private void StopCapture()
    {
        captureTimeout?.Stop();
        Controller.Keys.SetCapture(false);
        captureRole = null;
    }

    private void Send(JsonObject capture)
    {
        if (captureRole is { } role)
            bridge.Send(Bridge.Bridge.Event("keyCapture", ("capture", capture)), role);
    }

    /// <summary>Tap or cancel resolved what the controller captured.</summary>
    private void OnCaptured(string key, string? rejected, bool cancelled)
    {
        // Captures that arrive when no page asked for one are dropped.
        if (captureRole is null) return;
        if (cancelled)
        {
            Send(new JsonObject { ["kind"] = "cancelled" });
            StopCapture();
            return;
        }
        if (rejected is not null)
        {
            // A rejected key leaves capture running for another try, still under the 10 s timeout.
            Send(new JsonObject { ["kind"] = "rejected", ["reason"] = rejected });
            return;
        }
        var warn = key switch
        {
            "leftOption" or "rightShift" or "leftCommand" or "leftControl" or "leftShift" => "shortcuts",
            "mouse3" or "mouse4" or "mouse5" => "mouseButton",
            _ => null,
        };
        // Sent before StopCapture for the same reason as above: once the role is cleared, the
        // event is dropped.
        Send(new JsonObject { ["kind"] = "accepted", ["key"] = key, ["warn"] = warn });
        StopCapture();
    }

    /// <summary>Starts or stops the microphone level test for the page asking.</summary>
    public void MicTest(bool on, string role)
    {
        if (!on) { if (micTestRole == role) { levelCheck.Stop(); micTestRole = null; } return; }
        // The test opens the microphone itself: not while dictation holds it,
        // nor without the microphone permission.
        if (MicPermission.State() != "granted" || !Controller.IsIdle) return;
        micTestRole = role;
        levelCheck.Start(settings().MicrophoneID);
    }

    public void Dispose()
    {
        pruneTimer?.Stop();
        levelCheck.Dispose();
        hotKeys.Dispose();
        Controller.Stop();
    }
}
