// The local-speech boundary per SPEC-LOCAL-SPEECH.md. Everything a consumer
// or the manager needs is here; ThreadLocalSpeech is the single production
// implementation. Consumers must bind against these types instead of the
// thread implementation — that is the seam that lets a process-isolated
// implementation replace it without touching them.

namespace Selnerex.Speech;

/// <summary>
/// Recognition, model preparation, and model inventory. Status is "Loading",
/// "Ready", "Unloading…", or an error — the only text the provider-terms
/// watcher reads, and the tray shows it verbatim.
/// </summary>
public interface ILocalSpeech : IAsyncDisposable
{
    /// <summary>
    /// Readers compare this text as a string, so rewording a state changes what the provider-terms
    /// watcher sees.
    /// </summary>
    string Status { get; }
    event Action<string> StatusChanged;

    /// <summary>
    /// Prepare queues nothing for a model this rejects, so the failure only shows where a recording
    /// would start.
    /// </summary>
    bool Supports(string model);

    /// <summary>
    /// Queue making the model ready. A prepared model loads first — verify
    /// it, cold-read it, and, for an engine that has one, create its graph —
    /// the remaining sources behind it, in order; an unsupported model —
    /// old, renamed, or hand-edited config — queues nothing, and the consumer
    /// reports it where a recording would start.
    /// </summary>
    void Prepare(string model);

    /// <summary>Whether every prepared source it declares is on disk. A model
    /// with no prepared source is its main source — and with local speech off
    /// nothing is.</summary>
    bool IsInstalled(string model);

    // Per-request language and hints — the GigaAM/Parakeet models
    // auto-detect and take none.

    Task<string?> TranscribeAsync(float[] samples, string model, CancellationToken cancellation = default);

    /// <summary>
    /// A take as cut chunks. The samples cross as a copy: a stop resolves
    /// before the decode finishes, so the recorder's shared buffer cannot be
    /// read concurrently. When <paramref name="deadlineMs"/> is set, the guard
    /// (WhisperRules.GuardFor) bounds a clip that runs on; no hints, or none
    /// that fit, drops the glossary prompt.
    /// </summary>
    Task<LocalTranscript?> TranscribeAsync(
        float[] samples, string model, IReadOnlyList<string> languages,
        IReadOnlyList<string> hints, int? deadlineMs = null,
        CancellationToken cancellation = default);

    // Preparation — queue only, across models and sessions; sources in order.

    /// <summary>Queue loading <paramref name="languages"/> per model, trailing
    /// for every model prepared and every one queued — once each, sources in
    /// order — never jumping a source any consumer waits on or ahead of a
    /// dictation; CancelPrewarm stops it.</summary>
    void Prewarm(string model, IReadOnlyList<string> languages);

    /// <summary>Abandon prewarm work not yet finished. Source downloads are
    /// exempt — their files are the work that happened.</summary>
    void CancelPrewarm();

    /// <summary>Unload once sustained, checking idle() only between
    /// dictations; a dictation before the first poll still cancels because
    /// queued load work is not yet sustained use.</summary>
    void WatchDictations(Func<bool> idle);

    /// <summary>Unload the model. Every queued or running load and decode
    /// resolves: one without an answer gets its model's EmptyAnswer.</summary>
    Task ShutdownAsync();

    // Preparation observation and model inventory per SPEC-LOCAL-SPEECH.md §9.

    /// <summary>Every source that queued from disk during preparation.</summary>
    event Action<ModelProgress>? ModelProgressChanged;

    /// <summary>A snapshot of the current preparation — one entry per queued source.
    /// Immutable while a different session is prepared, so a consumer's
    /// reference stays its session's (see SPEC-LOCAL-SPEECH.md §9.2).</summary>
    IReadOnlyDictionary<string, ModelProgress> ModelProgress { get; }

    bool IsDownloading { get; }

    /// <summary>Queue <paramref name="model"/>'s source files in the background. Returns
    /// "Downloading", "Downloading…", or "Ready" — "Ready" also when model is
    /// not a prepared model, the consumer's cue to reset whatever
    /// argument brought it here.</summary>
    string DownloadModel(string model);

    /// <summary>Stop preparation work after any current size confirmation or source publication.
    /// Returns "Preparation stopped", "Finishing…" while a server response or
    /// publication completes, "Downloading…" during unconfirmed resolution, or
    /// "Canceling…" while a transfer unwinds — a preparation that has
    /// not started queues nothing, so ready means nothing to stop. model is
    /// the model the click named; another model's preparation is not stopped,
    /// and a named model stops this model alone — the paths linger across
    /// sessions (SPEC-LOCAL-SPEECH.md §9.4).</summary>
    string StopModelDownload(string model);

    /// <summary>Each known model's total size in bytes — the native's
    /// ModelSpecification totals, one per specification (SPEC-LOCAL-SPEECH.md
    /// §9.6) — and 0 off-disk — hand-unpacked archives included.</summary>
    IReadOnlyList<LocalModel> ModelSizes();

    /// <summary>Delete <paramref name="model"/>'s source files and, on any consumer's thread,
    /// re-queue whichever handles — active or pending — the model contributed
    /// sources to: from the source that owned the deletion if it is a
    /// handle, or from the first one otherwise, so files the deletion
    /// skipped as in use are restored for the waiting handle to find. Returns
    /// the full listing, all zero; a delete while any preparation runs is
    /// refused with the current one
    /// (SPEC-LOCAL-SPEECH.md §9.7).</summary>
    Task<IReadOnlyList<LocalModel>?> DeleteModelAsync(string model);

    /// <summary>Delete every known model's source files under the same refusal and the
    /// same re-queue contract; by the time they are gone no model can be
    /// active or pending, so the owner is always the first handle and the
    /// retry it ensures removes whatever the first pass skipped. Returns the
    /// listing that follows.</summary>
    Task<IReadOnlyList<LocalModel>?> DeleteModelsAsync();
}
