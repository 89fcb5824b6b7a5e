namespace Selnerex.Audio;

/// <summary>
/// The onboarding's microphone meter: opens the microphone on its own, outside any dictation, and
/// reports Mic's level readings. A microphone that cannot be opened gives one reading of 0 with a
/// reason.
/// </summary>
public sealed class LevelCheck : IDisposable
{
    private readonly Mic mic = new();

    public event Action<double, string?>? Reading;

    public LevelCheck() => mic.Level += level => Reading?.Invoke(level, null);

    public void Start(string? microphoneId)
    {
        try { mic.Begin(microphoneId); }
        catch (Exception e)
        {
            AppLog.Write($"Mic test: unavailable ({e.GetType().Name})");
            Reading?.Invoke(0, "unavailable");
        }
    }

    /// <summary>Closes the microphone and drops what it captured.</summary>
    public void Stop() => mic.Cancel();

    public void Dispose() => mic.Dispose();
}
