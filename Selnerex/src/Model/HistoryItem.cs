/*
 * Holds one dictated entry and converts it to and from a JSON object with fixed keys. ToJson
 * always writes every string and boolean field, with the date formatted by Iso, and adds "seconds"
 * and "undo" only when they are non-null. FromJson returns null for anything that is not an
 * object, lacks a required string, has an unparsable date, has a non-boolean "inserted" or has a
 * mode outside the three accepted ones.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Model;

// The JSON keys are the app's on-disk format.
public sealed class HistoryItem
{
    /// <summary>
    /// Each new instance gets a fresh lowercase GUID, which FromJson replaces with the stored id.
    /// </summary>
    public string Id = NewId();
    public DateTimeOffset Date = DateTimeOffset.UtcNow;
    public string AppName = "";
    public string BundleID = "";
    public string Clean = "";
    public string Raw = "";
    public bool Inserted;
    public string Mode = "clean";
    public bool Flagged;
    public bool HasRecording;

    public string Original = "";
    public string? Undo;  // null | "deleted" | "asSaid"
    // null omits the key.
    public double? Seconds;

    public static string NewId() => Guid.NewGuid().ToString().ToLowerInvariant();

    /// <summary>
    /// Returns null for "original" when it is empty, so callers can tell "never edited" from an
    /// empty edit.
    /// </summary>
    public string Text(string which) => which switch
    {
        "raw" => Raw,
        "original" => Original.Length > 0 ? Original : null,
        _ => Clean,
    };

    // ISO 8601 in UTC with milliseconds.
    public static string Iso(DateTimeOffset d) =>
        d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unparsable input gives null; a string with no offset is read as UTC, and any offset
    /// is converted to UTC.
    /// </summary>
    public static DateTimeOffset? ParseIso(string? s) =>
        s is not null && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;

    public JsonObject ToJson() => new(new System.Collections.Generic.KeyValuePair<string, JsonNode?>[]
        {
            new("appName", AppName), new("bundleID", BundleID), new("clean", Clean), new("date", Iso(Date)),
            new("flagged", Flagged), new("hasRecording", HasRecording), new("id", Id),
            new("inserted", Inserted), new("mode", Mode), new("original", Original), new("raw", Raw),
        }
        .Concat(Seconds is { } s ? [new KeyValuePair<string, JsonNode?>("seconds", s)] : [])
        .Concat(Undo is { } u ? [new KeyValuePair<string, JsonNode?>("undo", u)] : []));

    public static HistoryItem? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Yields a value only for a JSON string; a missing key, a number or a null gives null.
        var s = (string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
        // Only the literals true and false count; a string "true" or the number 1 gives null.
        var b = (string k) => o[k] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : (bool?)null;
        if (s("id") is not { } id || ParseIso(s("date")) is not { } date || s("appName") is not { } app
            || s("bundleID") is not { } bid || s("clean") is not { } cl || s("raw") is not { } raw || b("inserted") is not { } ins
            || s("mode") is not ("clean" or "verbatim" or "edit")) return null;
        // Optional keys fall back: flagged and hasRecording to false, original to empty, undo to
        // null unless "deleted" or "asSaid", and seconds to null unless numeric.
        return new HistoryItem
        {
            Id = id,
            Date = date,
            AppName = app,
            BundleID = bid,
            Clean = cl,
            Raw = raw,
            Inserted = ins,
            Mode = s("mode")!,
            Flagged = b("flagged") ?? false,
            HasRecording = b("hasRecording") ?? false,
            Original = s("original") ?? "",
            Undo = s("undo") is "deleted" or "asSaid" ? s("undo") : null,
            Seconds = o["seconds"] is JsonValue sv && sv.TryGetValue<double>(out var d) ? d : null,
        };
    }
}
