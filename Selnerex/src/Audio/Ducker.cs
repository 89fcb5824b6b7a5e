namespace Selnerex.Audio;

using NAudio.CoreAudioApi;

// Lowers other apps' active playback sessions on the default output device
// during a recording and puts each one back where it was. Sessions already at
// or below the floor are left alone, so there is nothing to restore there.
public sealed class Ducker
{
    private const float Level = 0.2f; // a ducked session plays at a fifth of its level

    /// <summary>
    /// The map is non-empty exactly while sessions are lowered. Restore always empties it.
    /// </summary>
    private readonly Dictionary<string, (AudioSessionControl Session, float Before)> ducked = new();

    public void Duck()
    {
        if (ducked.Count > 0)
        {
            return; // already ducked, and the recorded Before levels are ours to keep
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var sessions = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                .AudioSessionManager.Sessions;
            // Sessions from this process are skipped, so the app's own feedback sounds keep their
            // level.
            var ourPid = (uint)Environment.ProcessId;
            for (var index = 0; index < sessions.Count; index++)
            {
                var session = sessions[index];
                if (session.State != NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive ||
                    session.GetProcessID == ourPid ||
                    session.IsSystemSoundsSession)
                {
                    continue;
                }

                var before = session.SimpleAudioVolume.Volume;
                if (before <= Level)
                {
                    continue; // already at or below the floor
                }

                // Sessions are keyed by instance id and store the level from before ducking. For
                // example, a session at 0.8 is set to 0.16.
                ducked[session.GetSessionInstanceIdentifier] = (session, before);
                session.SimpleAudioVolume.Volume = before * Level;
            }

            if (ducked.Count > 0)
            {
                AppLog.Write($"Ducker: {ducked.Count} sessions lowered");
            }
        }
        catch (Exception exception)
        {
            // Sessions lowered before the failure stay in the map, so Restore still puts them
            // back.
            AppLog.Write($"Ducker: unavailable ({exception.GetType().Name})");
        }
    }

    public void Restore()
    {
        // A session whose level the user changed during the recording keeps
        // it: only one whose reading still matches our ducked value is ours
        // to put back.
        foreach (var (session, before) in ducked.Values)
        {
            try
            {
                // The tolerance is 0.02. For a session at 0.8 that was ducked to 0.16, readings
                // from 0.14 to 0.18 count as untouched.
                if (Math.Abs(session.SimpleAudioVolume.Volume - (before * Level)) < 0.02f)
                {
                    session.SimpleAudioVolume.Volume = before;
                }
            }
            catch (Exception)
            {
                // The session already ended; nothing to put back.
            }
        }

        // The map is cleared even when sessions were left alone, so the next Duck reads fresh
        // levels.
        ducked.Clear();
    }
}
