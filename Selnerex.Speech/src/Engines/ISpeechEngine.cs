namespace Selnerex.Speech.Engines;

/// <summary>
/// A decoder for one model's weight layout. ThreadLocalSpeech owns the
/// handles and the thread; an engine owns one context and its decode state and
/// is disposed on that thread.
/// </summary>
internal interface ISpeechEngine : IDisposable
{
    /// <summary>
    /// Whether the engine can interrupt a decode at an absolute deadline. When
    /// it cannot, a guarded clip runs to the end of its audio — the next clip's
    /// own stop deadline fails visibly if that is too long.
    /// </summary>
    bool HasDeadline { get; }

    /// <summary>
    /// A null deadlineMs means no guard. When HasDeadline is false, a deadline that is set cannot
    /// cut the decode short.
    /// </summary>
    LocalTranscript? Decode(
        float[] samples, IReadOnlyList<string> languages, IReadOnlyList<string> hints,
        int? deadlineMs);
}
