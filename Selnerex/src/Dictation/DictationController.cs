using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Selnerex.Audio;
using Selnerex.Cloud;
using Selnerex.Core.Text;
using Selnerex.Input;
using Selnerex.Insert;
using Selnerex.Model;
using Selnerex.Platform;
using DictationContext = Selnerex.Insert.DictationContext;
using SavedInstruction = Selnerex.Model.SavedInstruction;
using WordCount = Selnerex.Model.WordCount;
using HoldOutput = Selnerex.Input.HoldMachine.Output;
using HoldOutputKind = Selnerex.Input.HoldMachine.OutputKind;

namespace Selnerex.Dictation;

// The whole round trip lives here: press → hold → release → polish → type.
public sealed class DictationController
{
    public const double DoubleTapWait = 0.38;

    private readonly Dispatcher _ui;
    private readonly Func<Settings> _settings;
    private readonly ILocalRecognizer? _local;
    private readonly ICloudDictate? _cloud;
    private readonly Func<bool> _cloudConsent;
    private readonly DictationSteps _steps;

    private enum Phase { Idle, Pressed, Listening, Finishing }
    private Phase _phaseValue = Phase.Idle;
    private Phase _phase
    {
        get => _phaseValue;
        // Busy fires only when the phase crosses the Idle boundary. Pressed to Listening to
        // Finishing raises nothing, and Idle to Pressed raises Busy(true) once.
        set { var was = _phaseValue == Phase.Idle; _phaseValue = value; if (was != (value == Phase.Idle)) Busy?.Invoke(value != Phase.Idle); }
    }
    private bool _handsFree, _shiftPress, _committed;
    private double _pressAt;
    private DateTime _startedAt;
    private Task<DictationContext>? _contextRead;
    private DispatcherTimer? _commitTimer, _tapTimer, _handsFreeCap;
    private CancellationTokenSource? _work;
    /// <summary>
    /// Bumped on every real press. Timers and awaits capture it and do nothing if a newer press has
    /// started since.
    /// </summary>
    private int _generation;
    private (CapturedClip Clip, DateTime At)? _cancelledClip;
    private bool _pendingAtPress;

    private readonly Mic _mic = new();
    private readonly Ducker _ducker = new();

    // The quota, reserved when a dictation commits and settled when it ends.
    public DictationQuotaClient? Quota { get; set; }
    private Task<DictationReservation?>? _reservation;
    private Guid _operation;
    public Func<bool>? IsTrial { get; set; }

    /// The pill, behind an interface.
    public IPillView Pill { get; set; } = new NoPill();
    /// The project's declared terms.
    private readonly ProjectLexicon _lexicon = new();

    /// Supplied by the app: true while presses must be ignored.
    public Func<bool>? Suppressed { get; set; }
    public Action? BeforePress { get; set; }

    public event Action<HistoryItem, JsonObject>? Dictated;
    public event Action<string, int>? QuotaNotice;
    public event Action<bool>? Busy;
    /// What was inserted, with its context, so a following correction can be watched.
    public event Action<string, DictationContext>? Inserted;
    /// A voice edit was inserted.
    public event Action? VoiceEditInserted;
    public event Action<string, byte[]>? KeepRecording;
    public KeyHook Keys { get; } = null!;

    public DictationController(Dispatcher ui, Func<Settings> settings, ILocalRecognizer? local,
                               ICloudDictate? cloud, Func<bool> cloudConsent)
    {
        _ui = ui; _settings = settings; _local = local; _cloud = cloud; _cloudConsent = cloudConsent;
        _steps = new DictationSteps(local, cloud);

        // Hook events are marshalled to the UI thread, where all phase changes happen.
        Keys = new KeyHook(action => _ui.BeginInvoke(action));

        Keys.Output += OnKey;

        // Levels reach the pill only while listening.
        _mic.Level += level => _ui.BeginInvoke(new Action(() => { if (_phase == Phase.Listening) Pill.Level(level); }));
    }

    public bool IsIdle => _phase == Phase.Idle;
    public string MicrophoneName => _mic.DeviceName;

    public void Start()
    {
        var s = _settings();
        Keys.SetHoldKey(s.HoldKey);
        Keys.SetHandsFreeKey(s.HandsFreeKey);
        Keys.Start();
        // The stop button acts only in a listening hands-free session.
        Pill.Stop += () => { if (_phase == Phase.Listening && _handsFree) Finish("stop button"); };
        // The pill is a start button while idle.
        Pill.Click += () => { if (_phase == Phase.Idle) StartHandsFree(); };
    }

    public void Stop() { Cancel("quit", true); Keys.Dispose(); }

    public void SettingsChanged(Settings now)
    {
        Keys.SetHoldKey(now.HoldKey);
        Keys.SetHandsFreeKey(now.HandsFreeKey);
    }

    /// The OS is about to sleep, so a hold must not silently keep recording.
    public void SystemWillSuspend(string reason)
    {
        // A clip kept for restore must not survive the sleep that interrupts it.
        if (_cancelledClip != null) AppLog.Write($"Dictation: the kept cancelled audio dropped ({reason})");
        _cancelledClip = null;
        // Quiet, so nothing is kept from a hold cut off by sleep.
        if (_phase is Phase.Listening or Phase.Pressed) Cancel(reason, true);
    }

    // MARK: Reading

    /// Seconds on the monotonic clock.
    private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    private void OnKey(HoldOutput o)
    {
        switch (o.Kind)
        {
            case HoldOutputKind.Press: Press(false); break;
            case HoldOutputKind.ShiftPress: Press(true); break;
            case HoldOutputKind.Release: Release(); break;
            case HoldOutputKind.DoubleTap: DoubleTap(); break;
            case HoldOutputKind.Stop:
                if (_phase == Phase.Listening && _handsFree) Finish("key");
                break;
            // Escape cancels in any phase, hands-free included, and is never quiet.
            case HoldOutputKind.Escape: Cancel("escape", false); break;
            case HoldOutputKind.Cancel:
                // Hook cancels apply only to holds. Hands-free sessions end only by the stop key,
                // escape, the stop button or the cap.
                if (_phase is Phase.Pressed or Phase.Listening && !_handsFree)
                    Cancel(o.Reason.ToString(), !_committed);
                break;
            case HoldOutputKind.HandsFreeKey:
                if (_phase == Phase.Idle) StartHandsFree();
                break;
        }
    }

    // MARK: Press

    private void Press(bool shift)
    {
        if (_phase == Phase.Finishing || Suppressed?.Invoke() == true) return;
        BeforePress?.Invoke();
        // A second press while a short tap's timer is pending is the second half of a double tap.
        // It keeps the same generation and microphone, so the timer or DoubleTap decides what
        // happens.
        if (_phase == Phase.Pressed && _tapTimer != null) return;

        _generation++;
        _phase = Phase.Pressed;
        _handsFree = false;
        _committed = false;
        _shiftPress = shift;
        _pressAt = Now;
        _startedAt = DateTime.UtcNow;
        // Escape is watched from the press until Teardown or Finish clears it.
        Keys.WatchesEscape = true;
        var s = _settings();
        // Started at the press with a 100 ms budget and awaited later, so the read overlaps the
        // hold.
        _contextRead = ContextReader.ReadAsync(100);
        // Records whether the local model was still loading at the press. The delivery uses it
        // after the audio is in.
        _pendingAtPress = _local?.ModelFor(s.Languages) is {} m && !_local.IsReady(m);
        if (_cloud is { IsConfigured: true } && _cloudConsent()) _cloud.WarmUp();

        try { _mic.Begin(s.MicrophoneID); }
        catch (Exception ex)
        {
            AppLog.Write($"Dictation: microphone unavailable ({ex.GetType().Name})");
            // A failed microphone leaves the controller idle, with the silence pill naming the
            // default device.
            Teardown(); _phase = Phase.Idle; Pill.Silence(Microphones.DefaultName());
            return;
        }

        // Commits to recording only once the key has been held for 130 ms.
        _commitTimer?.Stop();
        _commitTimer = new DispatcherTimer(TimeSpan.FromSeconds(0.13), DispatcherPriority.Normal, (_, _) => Commit(), _ui);
        _commitTimer.Start();
    }

    /// A press or hands-free start commits to recording only once the key has
    /// actually been held, so a key repeat never plays the sound, ducks the
    /// music or lights the pill.
    private void Commit()
    {
        _commitTimer?.Stop();
        // Guards against a commit timer that fires after a cancel, and against a second commit,
        // because EnterHandsFree also calls Commit directly.
        if (_phase != Phase.Pressed || _committed) return;
        _committed = true;
        _phase = Phase.Listening;
        // Play before ducking, so the sound is at full volume.
        var s = _settings();
        Reserve();
        if (s.Sounds) Sounds.Play("start");
        if (s.DuckMusic) _ducker.Duck();
        // Pages the model in now, so the first decode reads warm.
        var model = _local?.ModelFor(s.Languages);
        if (model != null && _local!.IsReady(model)) _local.Prewarm(model, s.Languages);
        _ = ShowListening();
    }

    /// Starts the quota's reservation as soon as the user has committed to a
    /// real dictation. The finish waits for it and settles it.
    private void Reserve()
    {
        // Every commit gets a fresh operation id. With no quota client, or in a trial,
        // _reservation stays null and Deliver skips the quota check entirely.
        _operation = Guid.NewGuid();
        _reservation = null;
        if (Quota == null || IsTrial?.Invoke() == true) return;
        var quota = Quota;
        var id = _operation;
        _reservation = Task.Run(async () =>
        {
            // A failed reservation becomes null rather than a faulted task, so Deliver treats it
            // as not authorized.
            try { return await quota.ReserveAsync(id).ConfigureAwait(false); }
            catch (Exception ex) { AppLog.Write($"Quota: reserve failed ({ex.GetType().Name})"); return (DictationReservation?)null; }
        });
    }

    /// The reservation once it has arrived; null while it is still on its way.
    private DictationReservation? Receipt =>
        _reservation is { IsCompletedSuccessfully: true } task ? task.Result : null;

    private void Settle(bool inserted, int words)
    {
        // Taken and cleared at once, so a reservation is settled at most once. Later calls from
        // Teardown or the catch blocks do nothing.
        var task = _reservation; _reservation = null;
        if (task == null || Quota == null) return;
        var quota = Quota;
        // Runs whenever the reservation arrives, even if it is still pending. Words are counted
        // only when the text was inserted.
        task.ContinueWith(t => { if (t.IsCompletedSuccessfully && t.Result is { } r) quota.Settle(r, inserted, inserted ? words : 0); },
            TaskScheduler.Default);
    }

    private async Task ShowListening()
    {
        // After the await, a newer press or a cancel makes this call stale, so it must not touch
        // the pill.
        var gen = _generation;
        // No deadline here: the pill waits for the context read at the press.
        DictationContext ctx;
        try { ctx = _contextRead is { } r ? await r : DictationContext.Empty; }
        catch (Exception) { ctx = DictationContext.Empty; }
        if (gen != _generation || _phase != Phase.Listening) return;
        if (ctx.Secure)
        {
            // A password field: never listen into it.
            AppLog.Write("Dictation: refused (secure field)");
            // Refused only after the commit, so the microphone is cancelled and its audio is
            // discarded.
            _mic.Cancel(); Teardown(); _phase = Phase.Idle; Pill.Refused("secureField");
            return;
        }
        // A rewrite needs both a shift press and a non-empty selection. FinishAsync decides an
        // edit by the same test.
        var rewrite = _shiftPress && ctx.Selection.Length > 0;
        Pill.Listening(0, "", _handsFree, _startedAt, rewrite,
            rewrite ? WordCount.Of(ctx.Selection) : 0);
    }

    // MARK: Release and double tap

    private void Release()
    {
        if (_phase is not (Phase.Pressed or Phase.Listening) || _handsFree) return;
        // Released within 250 ms of the press. For example, a release at 0.2 s waits 0.38 s for a
        // second tap, then cancels quietly as "tap".
        var tooFast = Now - _pressAt < HoldMachine.TapMax;

        if (tooFast)
        {
            // A short press may be the first half of a double tap: wait for the second.
            _tapTimer?.Stop();
            var gen = _generation;
            // Only cancels if no new press happened and the session did not turn hands-free in the
            // meantime.
            _tapTimer = new DispatcherTimer(TimeSpan.FromSeconds(DoubleTapWait), DispatcherPriority.Normal,
                (_, _) => { _tapTimer?.Stop(); _tapTimer = null; if (gen == _generation && !_handsFree && _phase is Phase.Pressed or Phase.Listening) Cancel("tap", true); },
                _ui);
            _tapTimer.Start();
            return;
        }

        Finish("release");
    }

    /// Two taps inside the window, no hold between: lock hands-free.
    private void DoubleTap()
    {
        _tapTimer?.Stop(); _tapTimer = null;
        // A double tap with nothing in progress starts a fresh hands-free session.
        if (_phase is not (Phase.Pressed or Phase.Listening)) { StartHandsFree(); return; }
        EnterHandsFree();
    }

    private void EnterHandsFree()
    {
        _handsFree = true;
        Keys.SetHandsFree(true);
        // The second tap landed before the first commit window (130 ms), so the
        // hold never committed: a double tap still means a keep-listening session.
        if (!_committed) Commit();
        // Set even when Commit returned early, so hands-free always ends in Listening.
        _phase = Phase.Listening;
        Pill.Listening(0, "", true, _startedAt, false, 0);

        _handsFreeCap?.Stop();
        var gen = _generation;
        // The cap counts from the press, not from the double tap. A double tap 0.3 s after the
        // press arms a timer of about 599.7 s.
        _handsFreeCap = new DispatcherTimer(_startedAt.AddSeconds(PillAdapter.HandsFreeMax) - DateTime.UtcNow, DispatcherPriority.Normal,
            (_, _) => { _handsFreeCap?.Stop(); if (gen == _generation && _handsFree && _phase == Phase.Listening) Finish("cap"); },
            _ui);
        _handsFreeCap.Start();
        AppLog.Write("Dictation: hands-free");
    }

    /// The same hands-free session a double tap starts. Ignored mid-dictation.
    public void StartHandsFree()
    {
        if (_phase != Phase.Idle) return;
        Press(false);
        // Press may have returned early (suppressed, finishing, no microphone), so hands-free is
        // entered only if the press took hold.
        if (_phase == Phase.Pressed) EnterHandsFree();
    }

    private void Teardown()
    {
        _handsFreeCap?.Stop(); _commitTimer?.Stop(); _tapTimer?.Stop(); _tapTimer = null;
        _ducker.Restore(); _local?.CancelPrewarm();
        // A reservation that was not spent is returned.
        Settle(false, 0);
        _handsFree = false; Keys.SetHandsFree(false); Keys.WatchesEscape = false;
    }

    private void Cancel(string why, bool quiet)
    {
        _handsFreeCap?.Stop(); _commitTimer?.Stop(); _tapTimer?.Stop(); _tapTimer = null;
        _work?.Cancel();
        // While finishing, the cancelled token makes FinishAsync settle the reservation and return
        // the phase to Idle itself. Here the music and the pill are handled only.
        if (_phase == Phase.Finishing) { _ducker.Restore(); Pill.Hide(); AppLog.Write($"Dictation: cancelled while finishing ({why})"); return; }
        if (_phase == Phase.Idle) { _ducker.Restore(); return; }

        var s = _settings();
        // Keep what the user said: only a committed hold of at least 0.45 s, only
        // with the feature and history on, and never for a quit or a tap.
        var keep = !quiet && _committed && s.RestoreCancelled && s.SaveHistory && Now - _pressAt >= 0.45
            && why is not ("quit" or "tap");
        if (keep)
        {
            var keptAt = DateTime.UtcNow;
            // The 15 s window counts from the cancel, not from when the audio is ready. A clip
            // without speech is never kept.
            _ = _mic.EndAsync(0).ContinueWith(t => { if (t.IsCompletedSuccessfully && t.Result is { HasSpeech: true } clip) _cancelledClip = (clip, keptAt); },
                TaskScheduler.FromCurrentSynchronizationContext());
        }
        else _mic.Cancel();
        Teardown();
        _phase = Phase.Idle;
        AppLog.Write($"Dictation: cancelled ({why}{(keep ? ", audio kept 15 s" : "")})");
        if (quiet) { Pill.Hide(); return; }
        Pill.Cancelled(restorable: keep);
    }

    // MARK: Finishing

    private void Finish(string why)
    {
        _handsFreeCap?.Stop(); _commitTimer?.Stop(); _tapTimer?.Stop(); _tapTimer = null;
        if (_phase is not (Phase.Pressed or Phase.Listening)) return;
        // Finishing makes Press ignore keys until FinishAsync's finally returns the phase to Idle.
        _phase = Phase.Finishing;
        // Captured before it is cleared, because a hands-free end takes no tail while a hold keeps
        // 150 ms after release.
        var wasHandsFree = _handsFree;
        _handsFree = false; Keys.SetHandsFree(false); Keys.WatchesEscape = false;
        // A new token per finish. Cancel and Stop cancel it.
        _work = new CancellationTokenSource();
        _ = FinishAsync(why, wasHandsFree, _work.Token);
    }

    private async Task FinishAsync(string why, bool wasHandsFree, CancellationToken ct)
    {
        var s = _settings();
        var released = Stopwatch.StartNew();
        try
        {
            if (s.Sounds) Sounds.Play("stop");
            // Polishing the whole time the tail and the stop are read.
            Pill.Polishing();
            var clip = await _mic.EndAsync(wasHandsFree ? 0 : 150);
            // A dictation that reached its end replaces any earlier kept clip, so nothing remains
            // to restore.
            _ducker.Restore(); _cancelledClip = null;            // dictated, not interrupted: no undo
            // Checked only after the microphone has ended, so the recording is always closed
            // before returning.
            if (ct.IsCancellationRequested) { _local?.CancelPrewarm(); Settle(false, 0); return; }
            if (clip == null || !clip.HasSpeech)
            {
                AppLog.Write($"Dictation: silence ({why}, {clip?.Seconds ?? 0:0.0} s)");
                Pill.Silence(clip?.DeviceName ?? _mic.DeviceName);
                _local?.CancelPrewarm();
                Settle(false, 0);
                return;
            }

            // Read since the press; waits at most 600 ms more.
            var ctx = _contextRead is { } r
                ? await r.WaitAsync(TimeSpan.FromMilliseconds(600)).ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : DictationContext.Empty)
                : DictationContext.Empty;
            await Deliver(clip, ctx, _shiftPress && ctx.Selection.Length > 0, why, released, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Settle(false, 0);
            return;
        }
        catch (Exception ex)
        {
            AppLog.Write($"Dictation: failed ({ex.GetType().Name})");
            Settle(false, 0);
            EndPill(() => Pill.Refused("empty"));
        }
        finally
        {
            _ducker.Restore();
            // Runs on every path, including cancellation, and raises Busy(false).
            _phase = Phase.Idle;
        }
    }

    // MARK: Past what the user can see

    /// Shows how a dictation ended. A pill that fails to show is logged and
    /// hidden rather than failing the dictation.
    private void EndPill(Action show)
    {
        try { show(); }
        catch (Exception e)
        {
            AppLog.Write($"Pill: failed ({e.GetType().Name})");
            try { Pill.Hide(); } catch (Exception) { }
        }
    }

    private async Task Deliver(CapturedClip clip, DictationContext ctx, bool edit, string why, Stopwatch released,
                               CancellationToken ct, bool restored = false)
    {
        bool Stopped()
        {
            if (!ct.IsCancellationRequested) return false;
            Settle(false, 0);
            return true;
        }

        var s = _settings();
        var offlineOnly = false;
        // Skipped when no reservation was started, as in a trial.
        if (Quota != null && _reservation != null)
        {
            // Waits for the reservation even if the audio finished first.
            var reserved = await _reservation;
            if (reserved == null || !reserved.Status.Allowed || !Quota.IsCurrent(reserved))
            {
                AppLog.Write("Dictation: quota not authorized");
                Pill.Hide();
                Settle(false, 0);
                // "limit" when usage has reached the limit and "busy" otherwise. A missing, stale
                // or unlimited reservation reports "unavailable".
                if (reserved != null && Quota.IsCurrent(reserved) && !reserved.Status.Allowed && !reserved.Status.Unlimited)
                    QuotaNotice?.Invoke(reserved.Status.Used >= reserved.Status.Limit ? "limit" : "busy", reserved.Status.Limit);
                else
                    QuotaNotice?.Invoke("unavailable", 0);
                return;
            }
            // Such a reservation limits the steps to offline recognition.
            if (reserved.OfflinePaid) offlineOnly = true;
        }
        if (Stopped()) return;

        var mode = edit ? DictationMode.Edit : TextSteps.Mode(s.TextMode);
        var modeName = TextSteps.Name(mode);
        var ts = TextSteps.Settings(s);
        var cctx = TextSteps.Context(ctx);
        // The reservation has been awaited above, so Receipt is set here whenever a quota
        // reservation exists.
        var terms = _steps.Terms(_cloudConsent(), offlineOnly, Receipt?.Id, Receipt?.Account);
        var r = await _steps.Text(clip.Samples, clip.Seconds, cctx, s, ts, mode, terms, _pendingAtPress, released, ct);
        if (Stopped()) return;

        string? alternative = null;
        var snippet = false;
        var applied = true;
        if (r.Failure != null)
        {
            switch (r.Failure)
            {
                case "silence": Pill.Silence(clip.DeviceName ?? _mic.DeviceName); break;
                case "limit": Pill.Limit(); break;
                case "offline": Pill.Offline(); break;
                case "noModel": Pill.Draft("noModel"); break;
                default: Pill.Refused(r.Failure == "editFailed" ? "editFailed" : "empty"); break;
            }
            Settle(false, 0);
            var kept = mode == DictationMode.Edit ? r.Text : TextFinish.HistoryKept(r.Text, ts);
            // Text from a failed run still goes to history, except for silence.
            if (!string.IsNullOrWhiteSpace(kept) && r.Failure != "silence")
                Bookkeep("history", () => Remember(ctx, kept, r.Raw.Length > 0 ? r.Raw : kept, false, modeName, clip,
                    released.ElapsedMilliseconds, r.Source, mode == DictationMode.Edit ? ctx.Selection : "", restored));
            AppLog.Write($"Dictation: no text ({r.Failure}), mode {modeName}, {clip.Seconds:0.0} s{r.LogTail}");
            return;
        }

        string text;
        if (mode == DictationMode.Edit)
        {
            text = r.Text;
            applied = r.Applied;
        }
        else
        {
            var finished = TextFinish.Dictation(new Recognized(r.Text, r.Raw, TextSource.Local, r.RulesOff), mode, cctx, ts,
                null, false, false, _lexicon, Now);
            if (finished.Empty)
            {
                Pill.Refused("empty");
                Settle(false, 0);
                AppLog.Write($"Dictation: empty after the text rules, mode {modeName}{r.LogTail}");
                return;
            }
            text = finished.Text;
            alternative = finished.Offered;
            snippet = finished.Snippet != null;
            if (finished.StyleLog != null) r.Log.Add("style " + finished.StyleLog);
            if (finished.SnippetLog != null) r.Log.Add("snippet " + finished.SnippetLog);
        }
        var dictated = text;

        var isEdit = mode == DictationMode.Edit;
        // An edit whose result is empty deletes the selection instead of inserting.
        var outcome = text.Length == 0 && isEdit
            ? await Inserter.DeleteSelectionAsync(ctx)
            : await Inserter.InsertAsync(text, ctx,
                isEdit ? null : new Func<DictationContext, string>(reading =>
                    TextFinish.Insertion(dictated, alternative, TextSteps.Context(reading), true).Item1),
                isEdit);
        switch (outcome.Kind)
        {
            case "inserted":
                if (s.Sounds) Sounds.Play("inserted");
                Pill.Inserted(ctx.AppName);
                break;
            case "copiedOnly": Pill.Copied(); break;
            default: Pill.Refused(outcome.Reason ?? "empty"); break;
        }
        var inserted = outcome.Kind == "inserted";
        Settle(inserted, WordCount.Of(text));
        Bookkeep("history", () =>
        {
            var clean = isEdit ? TextFinish.HistoryAfterEdit(text, applied, r.Instruction ?? r.Raw, ts) : text;
            Remember(ctx, clean, r.Raw.Length > 0 ? r.Raw : clean, inserted, modeName, clip,
                released.ElapsedMilliseconds, r.Source, edit ? ctx.Selection : "", restored);
        });
        if (inserted)
            Bookkeep("the correction watch", () =>
            {
                if (edit) { VoiceEditInserted?.Invoke(); return; }
                // Snippets are not watched for corrections. The pasted form is preferred over the
                // finished text.
                if (!snippet) Inserted?.Invoke(outcome.Pasted ?? text, ctx);
            });
        AppLog.Write($"Dictation: {outcome.Kind}, mode {modeName}, {r.Source}, {clip.Seconds:0.0} s speech, {WordCount.Of(text)} words, {text.Length} chars, release to text {released.ElapsedMilliseconds} ms, app {AppCategories.RawValue(AppCategories.Of(ctx.AppId))} ({why}){r.LogTail}");
    }

    /// The steps after a decision: history and the correction watch. A failure
    /// is logged and the dictation stands, because the words are already in place.
    private static void Bookkeep(string what, Action step)
    {
        try { step(); }
        catch (Exception e) { AppLog.Write($"Dictation: {what} failed ({e.GetType().Name})"); }
    }

    // MARK: Restoring a cancelled dictation

    /// A cancelled hold keeps its audio for 15 seconds (not the transcript);
    /// restoring dictates that same clip now, so the same words come back
    /// without another press.
    public bool HasRestorable =>
        _cancelledClip is { } p && (DateTime.UtcNow - p.At).TotalSeconds <= Settings.RestoreCancelledSeconds && _settings().RestoreCancelled;

    public async Task<bool> RestoreCancelled()
    {
        if (!HasRestorable || _phase != Phase.Idle || _cancelledClip is not { } kept) return false;
        // Cleared before any await, so a second call cannot deliver the same clip.
        _cancelledClip = null;                                   // one chance, consumed
        // Finishing blocks presses for the whole restore, as a finish does.
        _phase = Phase.Finishing;
        _work = new CancellationTokenSource();
        var ct = _work.Token;
        // The same reads a press makes, for the banner and the delivery decision alike.
        var s = _settings();
        var model = _local?.ModelFor(s.Languages);
        _pendingAtPress = model != null && !_local!.IsReady(model);
        Reserve();
        try
        {
            Pill.Polishing();
            var ctx = await ContextReader.ReadAsync(150);
            // Marked restored, so history flags it and the recording is not kept again.
            await Deliver(kept.Clip, ctx, edit: false, why: "restored", Stopwatch.StartNew(), ct, restored: true);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Settle(false, 0);
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Write($"Dictation: restore failed ({ex.GetType().Name})");
            Settle(false, 0);
            EndPill(() => Pill.Refused("empty"));
            return false;
        }
        finally { _phase = Phase.Idle; }
    }

    // MARK: Remembering

    private void Remember(DictationContext ctx, string clean, string raw, bool inserted, string mode,
                          CapturedClip clip, long releaseMs, string source, string original = "", bool restored = false)
    {
        var item = new HistoryItem
        {
            AppName = ctx.AppName, BundleID = ctx.AppId, Clean = clean, Raw = raw,
            Inserted = inserted, Mode = mode, Original = original,
            Seconds = mode == "edit" ? null : Math.Round(clip.Seconds, 2),
        };
        var words = WordCount.Of(clean);
        var diag = new JsonObject
        {
            ["text"] = clean, ["raw"] = raw, ["ms"] = releaseMs, ["offline"] = source == "local",
        };
        // Only for clips of at least 1 s. For example, 30 words in 12 s gives round(30 / 0.2) =
        // 150.
        if (clip.Seconds >= 1) diag["wordsPerMinute"] = (int)Math.Round(words / (clip.Seconds / 60));
        Dictated?.Invoke(item, diag);

        // A restored clip never raises KeepRecording.
        if (!restored && _settings().KeepRecordings && _settings().SaveHistory)
            KeepRecording?.Invoke(item.Id, clip.Wav());
    }

    /// Inserts a given text again, such as an alternative or a previous
    /// dictation's original words.
    public async Task<InsertOutcome> InsertAgain(string value)
    {
        // Refused mid-dictation so it cannot type into a dictation in progress.
        if (_phase != Phase.Idle) return InsertOutcome.Refused("empty");
        InsertOutcome outcome;
        var app = "";
        try
        {
            var ctx = await ContextReader.ReadAsync(150);
            app = ctx.AppName;
            outcome = await Inserter.InsertAsync(value, ctx, null, false);
        }
        catch (Exception ex)
        {
            AppLog.Write($"Insert again: failed ({ex.GetType().Name})");
            outcome = InsertOutcome.Refused("empty");
        }
        switch (outcome.Kind)
        {
            case "inserted": EndPill(() => Pill.Inserted(app)); break;
            case "copiedOnly": EndPill(Pill.Copied); break;
            default: EndPill(() => Pill.Refused(outcome.Reason ?? "empty")); break;
        }
        return outcome;
    }

    /// A saved instruction rewrites the current selection: no microphone, one
    /// edit through the same path a spoken edit uses.
    public async Task RunInstruction(SavedInstruction instruction)
    {
        if (_phase != Phase.Idle) return;
        try
        {
            var ctx = await ContextReader.ReadAsync(200);
            if (ctx.Selection.Length == 0) { Pill.Refused("noSelection"); return; }
            var cctx = TextSteps.Context(ctx);
            var outcome = TextFinish.SavedInstruction(
                new Selnerex.Core.Text.SavedInstruction(instruction.Name, instruction.Instruction), cctx);
            var edited = outcome.Text;
            var s = _settings();
            // The server is asked only when the local step gave no text, says it needs the server,
            // and the cloud is configured, consented to and able to take this edit.
            if (edited == null && outcome.NeedsServer && _cloud is { IsConfigured: true }
                && _cloudConsent() && TextFinish.ServerCanEdit(outcome.Instruction, cctx.Selection))
            {
                Pill.Polishing();
                var r = await _cloud.DictateAsync(new CloudRequest(s.Languages, "edit",
                    s.SendContext ? ctx.AppName : "", "", "", cctx.Selection, s.Words, outcome.Instruction));
                // A failed server reply is refused as an edit failure below.
                edited = r.Ok ? TextFinish.ServerEdit(cctx.Selection, r.Text) : null;
            }
            if (edited == null) { Pill.Refused("editFailed"); AppLog.Write($"Instruction: refused ({outcome.LogKind})"); return; }
            var delivered = edited.Length == 0
                // An instruction whose task is to delete asks for that.
                ? await Inserter.DeleteSelectionAsync(ctx)
                : await Inserter.InsertAsync(edited, ctx, null, true);
            if (delivered.Kind == "inserted") Pill.Inserted(ctx.AppName);
            else Pill.Refused(delivered.Reason ?? "editFailed");
            if (delivered.Kind == "inserted") Bookkeep("the correction watch", () => VoiceEditInserted?.Invoke());
            AppLog.Write($"Instruction: {delivered.Kind}, {outcome.LogKind}, {edited.Length} chars");
        }
        catch (Exception ex)
        {
            AppLog.Write($"Instruction: failed ({ex.GetType().Name})");
            EndPill(() => Pill.Refused("editFailed"));
        }
    }

    /// A word the user taught, shown briefly.
    public void ShowLearned(string word) { if (_phase == Phase.Idle) Pill.Learned(word); }

    /// Shows the copied notice.
    public void ShowCopied() => Pill.Copied();
}
