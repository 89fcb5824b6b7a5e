/*
 * Holds the synced lists (words, alias forms per word, replacements, snippets, instructions) read
 * out of a settings JSON object. From builds a model from a snapshot, Clone makes an independent
 * copy, and Apply upserts or deletes one item by matching each entry's payload Id. PatchAgainst
 * compares two models, such as a clone changed by Apply and the model it came from, and emits only
 * the top-level keys that differ.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>The synced word lists in memory.</summary>
sealed class SyncListsModel
{
    internal List<string> Words = [];
    /// <summary>
    /// Keyed by word with ordinal comparison; Clone keeps the same comparer and AliasesJson sorts
    /// the same way.
    /// </summary>
    internal Dictionary<string, List<string>> Aliases = new(StringComparer.Ordinal);
    internal List<ReplacementPayload> Replacements = [];
    internal List<SnippetPayload> Snippets = [];
    internal List<InstructionPayload> Instructions = [];

    /// <summary>Reads the current list state out of a settings snapshot.</summary>
    internal static SyncListsModel From(JsonObject settings)
    {
        SyncListsModel model = new();
        // A missing or non-array key leaves that list empty, and entries failing the checks are
        // skipped silently.
        if (settings["words"] is JsonArray words)
            foreach (JsonNode? node in words)
            {
                string? value = Str(node);
                if (value != null)
                    model.Words.Add(value);
            }
        if (settings["aliases"] is JsonObject aliases)
            foreach ((string word, JsonNode? node) in aliases)
                if (node is JsonArray forms)
                    model.Aliases[word] = [..forms.Select(Str).OfType<string>()];
        if (settings["replacements"] is JsonArray replacements)
            foreach (JsonNode? node in replacements)
                if (node is JsonObject obj && CloudJson.String(obj, "from") is { } from && CloudJson.String(obj, "to") is { } to)
                    model.Replacements.Add(new ReplacementPayload(from, to));
        if (settings["snippets"] is JsonArray snippets)
            foreach (JsonNode? node in snippets)
                if (node is JsonObject obj && CloudJson.String(obj, "trigger") is { } trigger && CloudJson.String(obj, "text") is { } text)
                    model.Snippets.Add(new SnippetPayload(trigger, text));
        if (settings["instructions"] is JsonArray instructions)
            foreach (JsonNode? node in instructions)
                if (node is JsonObject obj && CloudJson.String(obj, "instruction") is { } instruction)
                    model.Instructions.Add(new InstructionPayload(CloudJson.String(obj, "name") ?? "", instruction, Shortcut.From(obj["key"])));
        return model;
    }

    /// <summary>
    /// Only JSON string values count; numbers, booleans, null and objects or arrays all give null.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    internal SyncListsModel Clone() => new()
    {
        Words = [..Words],
        Aliases = Aliases.ToDictionary(p => p.Key, p => new List<string>(p.Value), StringComparer.Ordinal),
        Replacements = [..Replacements],
        Snippets = [..Snippets],
        Instructions = [..Instructions],
    };

    /// <summary>Applies one item's payload in place.</summary>
    internal void Apply(SyncKind kind, string id, SyncPayload? payload)
    {
        switch (kind)
        {
            case SyncKind.Word:
                // Words are stored as plain strings, so each id is recomputed by wrapping the
                // string in a WordPayload. A null payload deletes; a payload of any other type
                // changes nothing.
                if (payload is WordPayload word)
                    Upsert(Words, x => new WordPayload(x).Id == id, word.Word);
                else if (payload == null)
                    Words.RemoveAll(x => new WordPayload(x).Id == id);
                break;
            case SyncKind.Alias:
                if (payload is AliasPayload alias)
                {
                    // Clearing every key with a matching Id first means an entry stored under a
                    // different word but with the same Id is replaced rather than kept beside the
                    // new one.
                    RemoveAliases(id);
                    Aliases[alias.Word] = [..alias.Forms];
                }
                else if (payload == null)
                    RemoveAliases(id);
                break;
            case SyncKind.Replacement:
                if (payload is ReplacementPayload replacement)
                    Upsert(Replacements, x => x.Id == id, replacement);
                else if (payload == null)
                    Replacements.RemoveAll(x => x.Id == id);
                break;
            case SyncKind.Snippet:
                if (payload is SnippetPayload snippet)
                    Upsert(Snippets, x => x.Id == id, snippet);
                else if (payload == null)
                    Snippets.RemoveAll(x => x.Id == id);
                break;
            case SyncKind.Instruction:
                if (payload is InstructionPayload instruction)
                    Upsert(Instructions, x => x.Id == id, instruction);
                else if (payload == null)
                    Instructions.RemoveAll(x => x.Id == id);
                break;
        }
    }

    private static void Upsert<T>(List<T> list, Predicate<T> same, T value)
    {
        // Only the first match is replaced, so any later duplicates with the same id stay in the
        // list.
        int index = list.FindIndex(same);
        if (index >= 0)
            list[index] = value;
        else
            list.Add(value);
    }

    private void RemoveAliases(string id)
    {
        // ToList captures the matching keys before removal, because removing from the dictionary
        // while its Keys are being enumerated would throw.
        foreach (string key in Aliases.Keys.Where(k => new AliasPayload(k, []).Id == id).ToList())
            Aliases.Remove(key);
    }

    internal static bool SameAliases(Dictionary<string, List<string>> a, Dictionary<string, List<string>> b) =>
        a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out List<string>? forms) && p.Value.SequenceEqual(forms));

    /// <summary>A client-settings patch (only the changed top-level keys) turning <paramref name="original"/>
    /// into this model, or null when they're equal.</summary>
    internal JsonObject? PatchAgainst(SyncListsModel original)
    {
        JsonObject patch = new();
        if (!Words.SequenceEqual(original.Words))
            patch["words"] = CloudJson.Strings(Words);
        // Aliases are also rewritten whenever words changed, even when the alias maps compare
        // equal.
        if (!SameAliases(Aliases, original.Aliases) || patch.ContainsKey("words"))
            patch["aliases"] = AliasesJson(Aliases);
        if (!Replacements.SequenceEqual(original.Replacements))
            patch["replacements"] = new JsonArray(Replacements.Select(r => (JsonNode?)r.Json()).ToArray());
        if (!Snippets.SequenceEqual(original.Snippets))
            patch["snippets"] = new JsonArray(Snippets.Select(s => (JsonNode?)s.Json()).ToArray());
        if (!Instructions.SequenceEqual(original.Instructions))
            patch["instructions"] = new JsonArray(Instructions.Select(i => (JsonNode?)i.Json()).ToArray());
        // If only a snippet changed, the patch is {"snippets":[...]}; if nothing changed, the
        // result is null rather than an empty object.
        return patch.Count > 0 ? patch : null;
    }

    internal static JsonObject AliasesJson(Dictionary<string, List<string>> aliases)
    {
        JsonObject obj = new();
        // Sorting keys ordinally makes the output the same whatever order the words were inserted
        // in.
        foreach ((string word, List<string> forms) in aliases.OrderBy(p => p.Key, StringComparer.Ordinal))
            obj[word] = CloudJson.Strings(forms);
        return obj;
    }
}
