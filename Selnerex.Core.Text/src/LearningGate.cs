using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Core.Text;

// A pair is admitted the second time it is seen; pairs seen once wait here,
// oldest first, at most Capacity of them.
public sealed class LearningGate(IEnumerable<Replacement> pending)
{
    public const int Capacity = 200;

    // Oldest first.
    private readonly List<Replacement> pending = pending.ToList();

    public LearningGate() : this([]) { }

    public bool Admit(Replacement r)
    {
        var index = pending.IndexOf(r);
        if (index >= 0)
        {
            // A pair is removed on admission, so a later sighting of the same pair waits again as
            // if new.
            pending.RemoveAt(index);
            return true;
        }
        if (pending.Count >= Capacity)
            pending.RemoveRange(0, pending.Count - Capacity + 1);
        pending.Add(r);
        return false;
    }

    public int Waiting => pending.Count;

    public IReadOnlyList<Replacement> Pending => pending;

    // What the ledger holds, to survive a restart.
    public string ToJson() => new JsonObject
    {
        ["pending"] = new JsonArray([..pending.Select(r => (JsonNode)new JsonObject
        {
            ["from"] = r.From,
            ["to"] = r.To,
        })]),
    }.ToJsonString();

    // Anything unreadable gives an empty gate. Entries without both sides
    // could not have been written by ToJson; dropped rather than guessed at.
    public static LearningGate FromJson(string json)
    {
        try
        {
            if (JsonNode.Parse(json ?? "") is not JsonObject o ||
                o["pending"] is not JsonArray a)
                return new();
            // Loading does not cap the list at Capacity; the next new pair passed to Admit trims
            // it.
            return new(a.OfType<JsonObject>()
                .Where(x => x["from"] is JsonValue f &&
                    f.TryGetValue(out string _) &&
                    x["to"] is JsonValue g &&
                    g.TryGetValue(out string _))
                .Select(x => new Replacement(
                    x["from"]!.GetValue<string>(),
                    x["to"]!.GetValue<string>())));
        }
        catch (JsonException)
        {
            // Only JsonException is caught; other exceptions reach the caller.
            return new();
        }
    }
}
