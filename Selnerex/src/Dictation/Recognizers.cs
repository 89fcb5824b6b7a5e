namespace Selnerex.Dictation;

/// <summary>Local speech as the dictation path uses it (SpeechAdapter over 001's ILocalSpeech).</summary>
public interface ILocalRecognizer
{
    /// <summary>The model for these languages, or null when none fits.</summary>
    string? ModelFor(IReadOnlyList<string> languages);
    bool IsReady(string model);
    bool IsInstalled(string model);
    /// <summary>"model:state", e.g. "ru:preparing" or "ru:ready".</summary>
    string Status { get; }
    Task<LocalResult?> TranscribeAsync(float[] samples, string model, IReadOnlyList<string> languages,
        IReadOnlyList<string> hints, CancellationToken ct);
    void Prewarm(string model, IReadOnlyList<string> languages);
    void CancelPrewarm();
}

/// <summary>The cloud edit and polish (CloudDictate over 002's CloudServices).</summary>
public interface ICloudDictate
{
    bool IsConfigured { get; }
    void WarmUp();
    Task<CloudResult> DictateAsync(CloudRequest request, CancellationToken ct = default);
}
