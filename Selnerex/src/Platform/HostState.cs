/*
 * Keeps a small JSON object of host flags in memory and rewrites the whole file whenever a flag
 * actually changes. LoginItemDefault then turns that flag and the onboarding status into one step:
 * apply the start-at-login default, only record it, or do nothing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Platform;

// Small JSON state file for the host, read once at construction.
public sealed class HostState
{
    private const string LoginItemDefaultKey = "loginItemDefaultApplied";

    private readonly string path;
    private readonly JsonObject data;

    public HostState(string path)
    {
        this.path = path;
        data = Load(path);
    }

    public bool LoginItemDefaultApplied
    {
        // A missing key or a non-boolean value reads as false.
        get => data[LoginItemDefaultKey] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        set
        {
            if (LoginItemDefaultApplied == value) return; // no rewrite for nothing
            data[LoginItemDefaultKey] = value;
            Save();
        }
    }

    private static JsonObject Load(string path)
    {
        // An unreadable file starts over empty.
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) return o;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"State: unreadable file ({e.GetType().Name})");
        }
        // A missing file or a top level that is not an object also lands here.
        return new JsonObject();
    }

    private void Save()
    {
        // A failed write is only logged, so the new value stays in memory until the next launch.
        try { Files.WriteAtomic(path, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"State: save failed ({e.GetType().Name})");
        }
    }
}

// Decides what to do about the start-at-login default.
public static class LoginItemDefault
{
    public enum Step { Nothing, Apply, Remember }

    /// <summary>
    /// Not applied and already onboarded gives Remember, recording the flag without applying; not
    /// yet onboarded gives Apply.
    /// </summary>
    public static Step AtLaunch(bool applied, bool onboarded) =>
        applied ? Step.Nothing : onboarded ? Step.Remember : Step.Apply;

    public static Step AtOnboardingEnd(bool applied) => applied ? Step.Nothing : Step.Apply;
}
