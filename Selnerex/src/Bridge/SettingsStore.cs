namespace Selnerex.Bridge;

using System.Text.Json;
using System.Text.Json.Nodes;

using Selnerex.Model;

// Settings as a JSON file at the given path.
public sealed class SettingsStore
{
    private readonly SerialQueue disk;

    private string path;

    public SettingsStore(string path)
    {
        this.path = path;
        disk = new SerialQueue();
    }

    // A missing or unreadable file yields the defaults.
    public Settings Load()
    {
        try
        {
            // A file that parses as JSON but is not an object at the top level, such as an array,
            // also falls through to the defaults.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject values)
            {
                return Settings.FromJson(values);
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"Settings: unreadable file ({exception.GetType().Name}), defaults");
        }

        return new Settings();
    }

    // The disk pass is off the caller: the file is written on a serial
    // queue, so no synchronous file IO happens on the calling thread.
    public void Save(Settings settings)
    {
        // The settings are serialized here, on the caller's thread. The queued write uses this
        // snapshot, so later changes to the Settings object do not reach it.
        var json = settings.ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        disk.Post(() =>
        {
            try
            {
                Files.WriteAtomic(path, json);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failed write is logged with its type name only and is not retried.
                AppLog.Write($"Settings: save failed ({exception.GetType().Name})");
            }
        });
    }

    /// <summary>
    /// The tests call this before reading the file back.
    /// </summary>
    public void Flush() => disk.Flush();
}
