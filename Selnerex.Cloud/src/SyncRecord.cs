/*
 * Holds sync progress (cursor, last sync time, conflict count, pause flag, per-id SyncBase entries
 * and rejected ids) and converts it to and from JSON. Json writes every field, and From rebuilds a
 * record from that shape.
 */
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

internal sealed class SyncRecord
{
    internal long Cursor;
    internal long? LastSyncedAt;
    internal int Conflicts;
    internal bool Paused;
    /// <summary>
    /// Ordinal comparison makes id lookups exact and case-sensitive.
    /// </summary>
    internal Dictionary<string, SyncBase> Items = new(StringComparer.Ordinal);
    internal List<string> Rejected = new();

    internal JsonObject Json()
    {
        var items = new JsonObject();
        foreach (var (id, item) in Items) items[id] = new JsonObject { ["v"] = item.V, ["h"] = item.H };
        var o = new JsonObject
        {
            ["cursor"] = Cursor, ["items"] = items, ["rejected"] = CloudJson.Strings(Rejected), ["conflicts"] = Conflicts, ["paused"] = Paused,
        };
        // When null, the key is left out, and From reads it back as null.
        if (LastSyncedAt is { } last) o["lastSyncedAt"] = last;
        return o;
    }

    internal static SyncRecord? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Missing counters become 0, and paused is set only by a literal true.
        var rec = new SyncRecord { Cursor = CloudJson.Int64(o["cursor"]) ?? 0, LastSyncedAt = CloudJson.Int64(o["lastSyncedAt"]), Conflicts = CloudJson.Int(o["conflicts"]) ?? 0, Paused = CloudJson.Bool(o, "paused") == true };
        // Entries that are not objects are dropped.
        if (o["items"] is JsonObject items)
            foreach (var (id, value) in items) if (value is JsonObject b) rec.Items[id] = new SyncBase(CloudJson.Int64(b["v"]), CloudJson.String(b, "h"));
        // Non-string entries are skipped.
        if (o["rejected"] is JsonArray rejected) foreach (var r in rejected) if (r is JsonValue v && v.TryGetValue<string>(out var id)) rec.Rejected.Add(id);
        return rec;
    }
}
