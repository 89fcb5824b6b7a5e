using System.Diagnostics;
using Selnerex.Core.Text;
using Selnerex.Insert;
using Selnerex.Model;
using Selnerex.Speech;
using DictationContext = Selnerex.Core.Text.DictationContext;
using WordCount = Selnerex.Core.Text.WordCount;
using LocalSpeechRoute = Selnerex.Core.Text.LocalSpeechRoute;

namespace Selnerex.Dictation;

/// <summary>A finished recognition, whichever speech path produced it.</summary>
public sealed class Recognition
{
    public string Text = "", Raw = "";
    public string? Punctuated;
    public string? Instruction;
    public string Source = "none";
    public bool Applied = true;
    public bool RulesOff;
    public string? Failure;
    public LocalSpeechRoute? Route;
    public readonly List<string> Log = [];

    /// <summary>The log lines as the tail of one summary line, or nothing.</summary>
    public string LogTail => Log.Count != 0 ? ", " + string.Join(", ", Log) : "";

    public static Recognition Failed(string failure, string log) =>
        new() { Failure = failure, Log = { log } };
}

/// <summary>Whether a press may reach the cloud, and the operation it runs under.</summary>
public readonly record struct CloudTerms(bool Allowed, Guid? OperationId = null,
    string? OperationAccount = null);

/// <summary>The dictation path held apart from the controller that owns the microphone: local
/// recognition, then a cloud edit of the selection or a cloud polish of the local text.</summary>
public sealed class DictationSteps(ILocalRecognizer local, ICloudDictate cloud)
{
    /// <summary>How long the local model gets to finish arriving when the press catches it
    /// mid-load.</summary>
    public const double ModelWait = 10.0;
    /// <summary>Seconds after the release past which an edit is no longer sent; also caps the
    /// model wait in edit mode.</summary>
    public const double EditBudget = 1.9;
    /// <summary>Longest clip, in seconds, whose local text is still polished in the cloud.</summary>
    public const double CloudClipMax = 118.0;

    /// <summary>Running estimate of what a cloud polish costs, starting at 700 ms. It eases toward
    /// each measured call (7/10 old, 3/10 new), grows by a quarter after a timeout or a late
    /// answer, and shrinks slightly each time a polish is skipped.</summary>
    public int PolishEstimateMs { get; private set; } = 700;

    /// <summary>Whether the cloud is configured and the user allows it, with the operation the
    /// press runs under.</summary>
    public CloudTerms Terms(bool consent, bool offlineOnly,
        Guid? operationId = null, string? operationAccount = null) =>
        new((cloud?.IsConfigured ?? false) && consent && !offlineOnly,
            operationId, operationAccount);

    /// <summary>One press, recognized and then either edited in the cloud or polished.</summary>
    public async Task<Recognition> Text(
        float[] samples, double seconds, DictationContext cctx, Settings s,
        TextSettings ts, DictationMode mode, CloudTerms terms,
        bool pendingAtPress, Stopwatch released, CancellationToken ct)
    {
        var recognized = await Recognize(samples, cctx, s, ts, mode, pendingAtPress, ct);
        // A cancelled press returns here with its text, before any cloud step is started.
        if (recognized.Failure is not null || ct.IsCancellationRequested) return recognized;
        return mode == DictationMode.Edit
            ? await EditSelection(recognized, cctx, s, terms, released, ct)
            : await PolishLocal(recognized, seconds, cctx, s, ts, terms, released, ct);
    }

    public async Task<Recognition> Recognize(float[] samples, DictationContext cctx, Settings s,
        TextSettings ts, DictationMode mode, bool pendingAtPress, CancellationToken ct)
    {
        var chosenLanguages = s.Languages;
        var model = local?.ModelFor(chosenLanguages);
        // Either a missing recognizer or no model for the chosen languages ends the press as
        // "noModel" before anything is decoded.
        if (local is null || model is null) return Recognition.Failed("noModel", "no local model");
        var route = TextSteps.Route(model);
        var engine = LocalSpeechRoutes.Engine(route);
        int? modelWaitMs = null;
        // It is already arriving but not actually there yet: wait for that to finish instead of
        // treating the model as absent and throwing the work away.
        if (local.Status == model + ":preparing" && local.IsInstalled(model))
        {
            var wait = Stopwatch.StartNew();
            // Edit mode waits no longer than its own budget: an edit that late is not sent.
            var limit = mode == DictationMode.Edit ? Math.Min(ModelWait, EditBudget) : ModelWait;
            while (local.Status == (model + ":preparing") &&
                   wait.Elapsed.TotalSeconds < limit && !ct.IsCancellationRequested)
                await Task.Delay(50, ct).ContinueWith(_ => { });
            if (ct.IsCancellationRequested) return Recognition.Failed("cancelled", "cancelled");
            modelWaitMs = (int)wait.ElapsedMilliseconds;
        }

        // The wait for the model, and whether it was ready at the press, go on every line.
        var waited = modelWaitMs is { } w ? $", waited for the model {w} ms" : "";
        var arrived = pendingAtPress ? ", not ready at the press" : "";
        // A model still not ready after the wait fails the press, and the log carries how long it
        // waited.
        if (!local.IsReady(model))
            return Recognition.Failed("noModel",
                $"{engine} unavailable{(waited + arrived)}");
        var names = s.SendContext
            ? VisibleTerms.Hints(cctx, 8, s.IdeMode)
            : [];
        var scope = CodeScope.Make(cctx, mode, s.SendContext);
        // The clip is prepared off the calling thread before it is decoded.
        var decode = Stopwatch.StartNew();
        var prepared = await Task.Run(() => SpeechPrep.Prepare(samples, Audio.Mic.Rate), ct);
        var clip = prepared.Samples;
        var hints = LocalText.Hints(ts, names, route, mode, clip.Length);
        var r = await local.TranscribeAsync(
            clip, model, LocalSpeechRoutes.DecodeLanguages(route, chosenLanguages), hints, ct);
        // Decode time, hint count, gain and trimmed length, for telling misrecognitions apart.
        var log = $"{engine} {decode.ElapsedMilliseconds} ms, {hints.Count} hints, " +
            $"gain {Math.Round(prepared.GainDb)} dB, cut {prepared.RemovedMs} ms{waited}{arrived}";
        if (r is null || r.NoSpeech || string.IsNullOrWhiteSpace(r.Text))
            return Recognition.Failed(r is null ? "noModel" : "silence",
                $"{engine} {(r is null ? "failed" : "heard nothing")}");
        // Only the Whisper route falls back to the first chosen language when the decoder reports
        // none. Other routes go on with null.
        var language = r.Language ?? (route == LocalSpeechRoute.Whisper
            ? chosenLanguages.FirstOrDefault() : null);
        var fin = await TextFinish.LocalDecode(
            r.Text, language, route, mode, cctx, ts, names, scope);
        // Finishing can strip the whole decode, and that counts as silence too.
        if (fin.Raw.Length == 0)
            return Recognition.Failed("silence", engine + " heard nothing");
        var result = new Recognition
        {
            Text = fin.Text, Raw = fin.Raw, Punctuated = fin.Punctuated,
            Source = "local", RulesOff = fin.RulesOff, Route = route,
        };
        result.Log.Add(log);
        if (fin.RulesOff) result.Log.Add("RU/EN rules off");
        if (fin.TermsLog is not null) result.Log.Add(fin.TermsLog);
        if (fin.NumbersLog is not null) result.Log.Add(fin.NumbersLog);
        if (fin.CodeLog is not null) result.Log.Add(fin.CodeLog);
        return result;
    }

    public async Task<Recognition> EditSelection(
        Recognition heard, DictationContext cctx, Settings s, CloudTerms terms, Stopwatch released, CancellationToken ct)
    {
        var selection = cctx.Selection;
        // This is the same object the caller passed in: the edit steps change that recognition in
        // place.
        var result = heard;

        // A spoken edit that can be done locally never needs the cloud, even with consent off.
        var local = TextFinish.VoiceEdit(heard.Text, cctx);
        result.Instruction = local.Instruction;
        // In edit mode the spoken words are the instruction, not text to insert. Text only becomes
        // an insertable result once an edit succeeds.
        result.Text = local.Instruction;
        // Raw is filled from the instruction only when it is still empty.
        if (result.Raw.Length == 0) result.Raw = local.Instruction;
        result.Log.Add(local.LogKind);
        if (local.Refused)
        {
            result.Failure = "editFailed";
            return result;
        }
        if (local.Text is not null)
        {
            result.Text = local.Text;
            return result;
        }

        if (!terms.Allowed || !TextFinish.ServerCanEdit(local.Instruction, selection))
        {
            result.Failure = "editFailed";
            return result;
        }
        // The budget is checked only after the local attempts, so a local edit still applies
        // however late it is. Only the cloud call is refused.
        if (released.Elapsed.TotalSeconds >= EditBudget)
        {
            result.Failure = "editFailed";
            return result;
        }
        // An edit sends the selection alone, with empty surrounding text and no deadline.
        var sent = await cloud.DictateAsync(
            new CloudRequest(s.Languages, "edit",
                s.SendContext ? cctx.AppName : "",
                Before: "", After: "",
                Selection: selection,
                Words: s.Words, Transcript: local.Instruction,
                BudgetMs: null, Elapsed: released.Elapsed.TotalSeconds,
                OperationId: terms.OperationId, OperationAccount: terms.OperationAccount), ct);
        var edited = sent.Ok ? TextFinish.ServerEdit(selection, sent.Text) : null;
        if (edited is null)
        {
            // A "limit" failure is kept apart from other failures. Every other cloud failure
            // becomes "editFailed".
            result.Failure = sent.Failure == "limit" ? "limit" : "editFailed";
            result.Log.Add("text edit " + (sent.Failure ?? "empty"));
        }
        else
        {
            result.Text = edited;
            result.Source = "cloud";
            result.Log.Add("text edit ok");
        }
        return result;
    }

    public async Task<Recognition> PolishLocal(
        Recognition r, double seconds, DictationContext cctx, Settings s, TextSettings ts, CloudTerms terms, Stopwatch released, CancellationToken ct)
    {
        var recognized = new Recognized(r.Text, r.Raw, TextSource.Local, r.RulesOff);
        var mode = TextSteps.Mode(s.TextMode);
        // Only ordinary dictation of local text from a clip short enough is polished.
        if (r.Source != "local" || mode != DictationMode.Clean || !s.PolishLocalText
            || seconds > CloudClipMax || !TextFinish.MayPolish(
                r.Text, recognized, mode, ts))
            return r;
        // Without the cloud, or for very short or very long text, the local text stands.
        if (!terms.Allowed || WordCount.Of(r.Text) < 4 || r.Text.Length > 4000) return r;
        // A polish has to answer within a second of the release.
        var elapsedMs = (int)released.ElapsedMilliseconds;
        // Release 400 ms ago gives leftMs 600 and budgetMs 350. From 451 ms on, budgetMs drops
        // under 300 and the polish is skipped.
        var leftMs = 1000 - elapsedMs;
        var budgetMs = Math.Min(3000, leftMs - 250);
        // The estimate moves with what the last calls actually cost (see PolishEstimateMs), and
        // a polish that will not answer in what is left is skipped outright.
        if (budgetMs < 300 || elapsedMs + PolishEstimateMs > 900)
        {
            // leftMs can be negative here when the release was more than a second ago.
            r.Log.Add($"polish skipped ({leftMs} ms left, estimate {PolishEstimateMs} ms)");
            // Each skip shrinks the estimate by a twentieth, with a floor of 300, e.g. 700 → 665.
            // Without this, a high estimate would block every later polish, since a skip produces
            // no new measurement.
            PolishEstimateMs = Math.Max(300, PolishEstimateMs * 19 / 20);
            return r;
        }
        var names = TextFinish.NamesNearCaret(cctx, ts);
        var (request, readSpoken) = TextFinish.PolishRequest(
            r.Text, r.Punctuated, r.Route, cctx, ts, names, false);
        // Too long to send: the local text stands.
        if (request.Length > 4000) return r;
        var sentAt = Stopwatch.StartNew();
        var answer = await cloud.DictateAsync(
            new CloudRequest(s.Languages, "clean",
                s.SendContext ? cctx.AppName : "",
                Before: s.SendContext ? cctx.Before : "",
                s.SendContext ? cctx.After : "",
                Selection: "", Words: s.Words, Transcript: request, BudgetMs: budgetMs,
                Elapsed: 0,
                OperationId: terms.OperationId, OperationAccount: terms.OperationAccount), ct);
        var sentMs = (int)sentAt.ElapsedMilliseconds;
        if (!answer.Ok)
        {
            // Only a timeout grows the estimate by a quarter, capped at 3000, e.g. 700 → 875.
            // Other failures leave it as it was.
            if (answer.Failure == "timeout") PolishEstimateMs = Math.Min(3000, PolishEstimateMs * 5 / 4);
            r.Log.Add($"polish failed {sentMs} ms");
            return r;
        }
        // An answer that did not apply the polish and came within 50 ms of the budget is treated
        // as late, and the local text stands.
        if (!answer.PolishApplied && sentMs >= budgetMs - 50)
        {
            PolishEstimateMs = Math.Min(3000, PolishEstimateMs * 5 / 4);
            r.Log.Add($"polish late {sentMs} ms");
            return r;
        }
        // Integer blend, e.g. estimate 700 and a 400 ms call give (4900 + 1200) / 10 = 610.
        PolishEstimateMs = (PolishEstimateMs * 7 + sentMs * 3) / 10;
        var polished = TextFinish.PolishAnswer(answer.Text ?? "", answer.PolishApplied, request,
            readSpoken, r.Text, recognized, r.Route, cctx, ts, names);
        if (polished is null)
        {
            r.Log.Add($"polish kept local {sentMs} ms");
            return r;
        }
        r.Text = polished;
        r.Log.Add($"polish applied {sentMs} ms");
        return r;
    }
}
