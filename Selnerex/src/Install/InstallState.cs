/*
 * Keeps the declined places across runs in the "declined" array of a JSON object. A missing,
 * unreadable or malformed file loads as an empty list, and a failed save is silently dropped.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace Selnerex.Install;

/// <summary>The places the prompt has been refused for, across runs.</summary>
public static class InstallState
{
    public static List<string> LoadDeclined(string path)
    {
        try
        {
            // Non-string entries are dropped, and only the last MaxDeclined are kept.
            if (File.Exists(path) &&
                JsonNode.Parse(File.ReadAllText(path)) is JsonObject o &&
                o["declined"] is JsonArray a)
                return a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                    .OfType<string>().TakeLast(InstallRules.MaxDeclined).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        return new List<string>();
    }

    public static void SaveDeclined(string path, IReadOnlyList<string> declined)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var text = new JsonObject { ["declined"] = new JsonArray(declined.Select(d => (JsonNode?)d).ToArray()) }.ToJsonString();
            // Writing beside the file and then moving it over means the real name never holds a
            // half-written list.
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
