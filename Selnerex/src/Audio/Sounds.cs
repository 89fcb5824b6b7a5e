namespace Selnerex.Audio;

using System.Media;

public static class Sounds
{
    private static readonly Dictionary<string, SoundPlayer> players = [];

    // Plays a feedback sound from the sounds folder beside the app, keeping
    // one loaded SoundPlayer per name. A missing file plays nothing.
    public static void Play(string name)
    {
        try
        {
            // A missing file is never cached, so it is checked again on every call and plays once
            // it appears.
            if (!players.TryGetValue(name, out var player))
            {
                var path = Path.Combine(AppContext.BaseDirectory, "sounds", $"{name}.wav");
                if (!File.Exists(path))
                {
                    return;
                }

                player = new SoundPlayer(path);
                player.Load(); // loads the file once, on first use
                players[name] = player;
            }

            player.Play();
        }
        catch (Exception)
        {
        }
    }
}
