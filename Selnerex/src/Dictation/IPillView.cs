namespace Selnerex.Dictation;

/// <summary>
/// The pill as the app drives it.
/// </summary>
public interface IPillView
{
    /// <summary>
    /// Every member here also has to be added to NoPill, which implements each one as doing
    /// nothing.
    /// </summary>
    event Action? Stop;

    event Action? Click;
    event Action<string>? Menu;

    /// <summary>
    /// A corner was chosen, either in the open menu or by dragging
    /// the placeholder.
    /// </summary>
    event Action<string>? SpotChanged;

    void Listening(float level, string words,
        bool handsFree, DateTime startedAt,
        bool voiceEdit, int selectedWords);

    void Level(float level);
    void Polishing();

    void Inserted(string appName);
    void Copied();

    void Refused(string reason);

    void Silence(string microphone);

    void Offline();
    void Limit();
    void Draft(string why);

    void Learned(string word);
    void Cancelled(bool restorable);

    void SetIdle(bool showsIdleBar, string spot, string holdKeyLabel);

    void Hide();
}
