/*
 * Implements every pill member as empty, so code driving the pill interface runs unchanged without
 * a pill.
 */
namespace Selnerex.Dictation;

// Stands in when there is no pill: every call does nothing.
public sealed class NoPill : IPillView
{
    /// <summary>
    /// These events are declared but never raised here, so handlers attached never run.
    /// </summary>
    public event Action? Stop;
    public event Action? Click;
    public event Action<string>? Menu;
    public event Action<string>? SpotChanged;

    public void Listening(float level, string words, bool handsFree, DateTime startedAt, bool voiceEdit, int selectedWords) { }
    public void Level(float level) { }
    public void Polishing() { }
    public void Inserted(string appName) { }
    public void Copied() { }
    public void Refused(string reason) { }
    public void Silence(string microphone) { }
    public void Offline() { }
    public void Limit() { }
    public void Draft(string why) { }
    public void Learned(string word) { }
    public void Cancelled(bool restorable) { }
    public void Hide() { }
    /// <summary>
    /// Nothing is stored between calls.
    /// </summary>
    public void SetIdle(bool showsIdleBar, string spot, string holdKeyLabel) { }
}
