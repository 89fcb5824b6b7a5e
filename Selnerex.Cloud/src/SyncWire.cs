/*
 * Maps the five sync kinds to and from their wire names and converts each syncable item between a
 * typed payload record and JSON. Each payload supplies a natural key, from which SyncLists derives
 * its Id and then its Key. Its fingerprint digests the kind name, a NUL separator and the
 * canonical text of its JSON. Parse rebuilds a payload by kind and returns null when required
 * fields are missing or mistyped. Storable rejects any payload whose checked text holds a NUL
 * character.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

internal static class SyncKinds
{
    /// <summary>
    /// Lists each kind once, and Raw and Parse round-trip every entry.
    /// </summary>
    internal static readonly SyncKind[] All =
    {
        SyncKind.Word, SyncKind.Alias, SyncKind.Replacement, SyncKind.Snippet, SyncKind.Instruction,
    };

    /// <summary>
    /// Any unmatched value, including an out-of-range cast, becomes "instruction", so Raw never
    /// throws, while Parse returns null for unknown names.
    /// </summary>
    internal static string Raw(this SyncKind kind) => kind switch
    {
        SyncKind.Word => "word",
        SyncKind.Alias => "alias",
        SyncKind.Replacement => "replacement",
        SyncKind.Snippet => "snippet",
        _ => "instruction",
    };

    internal static SyncKind? Parse(string raw) => raw switch
    {
        "word" => SyncKind.Word,
        "alias" => SyncKind.Alias,
        "replacement" => SyncKind.Replacement,
        "snippet" => SyncKind.Snippet,
        "instruction" => SyncKind.Instruction,
        _ => null,
    };
}

/// A keyboard shortcut as a payload of its own.
internal sealed record Shortcut(
    string Code, bool Control, bool Option, bool Command, bool Shift)
{
    internal JsonObject Json() => new()
    {
        ["code"] = Code,
        ["control"] = Control,
        ["option"] = Option,
        ["command"] = Command,
        ["shift"] = Shift,
    };

    /// <summary>
    /// Needs an object with a "code" string. Any flag CloudJson.Bool reads as null counts as false,
    /// so {"code":"K"} yields K with all four flags off.
    /// </summary>
    internal static Shortcut? From(JsonNode? node)
    {
        var o = node as JsonObject;
        bool Flag(string k) => CloudJson.Bool(o, k) ?? false;
        return o is not null && CloudJson.String(o, "code") is { } code
            ? new Shortcut(code, Flag("control"), Flag("option"), Flag("command"), Flag("shift"))
            : null;
    }
}

/// The wire payload of one syncable type.
internal abstract record SyncPayload
{
    internal abstract SyncKind Kind { get; }

    internal abstract string NaturalKey { get; }

    /// <summary>
    /// Payloads of one kind with equal natural keys share an Id and Key even when other fields
    /// differ, so the natural key decides identity and the fingerprint decides content.
    /// </summary>
    internal string Id => SyncLists.Id(Kind, NaturalKey);

    internal string Key => SyncLists.Key(Kind, Id);

    internal string Fingerprint
    {
        get
        {
            var sb = new StringBuilder();
            SyncLists.Canonical(Json(), sb);
            // The kind prefix keeps identical JSON of different kinds apart, and Storable keeps
            // NUL out of text fields. The value is recomputed on every read.
            return SyncLists.Digest(Encoding.UTF8.GetBytes(Kind.Raw() + "\0" + sb));
        }
    }

    internal abstract JsonObject Json();

    internal abstract bool Storable { get; }

    /// <summary>
    /// True when the string has no NUL character.
    /// </summary>
    protected static bool Ok(string s) => !s.Contains('\0');

    /// A payload out of JSON; null when the shape does not match.
    internal static SyncPayload? Parse(SyncKind kind, JsonNode? raw)
    {
        // A non-object, including null, never forms a payload.
        if (raw is not JsonObject o) return null;
        switch (kind)
        {
            case SyncKind.Word:
                return CloudJson.String(o, "word") is { } word ? new WordPayload(word) : null;
            case SyncKind.Alias:
                if (CloudJson.String(o, "word") is not { } w || o["forms"] is not JsonArray forms) return null;
                var strings = new List<string>();
                foreach (var node in forms)
                {
                    // Any non-string element, such as a number, null or nested value, rejects the
                    // whole alias instead of being skipped.
                    if (node is not JsonValue v || v.GetValueKind() != JsonValueKind.String) return null;
                    strings.Add(v.GetValue<string>());
                }
                return new AliasPayload(w, strings);
            case SyncKind.Replacement:
                return CloudJson.String(o, "from") is { } from && CloudJson.String(o, "to") is { } to
                    ? new ReplacementPayload(from, to) : null;
            case SyncKind.Snippet:
                return CloudJson.String(o, "trigger") is { } trigger && CloudJson.String(o, "text") is { } text
                    ? new SnippetPayload(trigger, text) : null;
            // Also covers any kind not matched above. A missing name becomes "", and a missing or
            // malformed key only leaves Shortcut null.
            default:
                return CloudJson.String(o, "instruction") is { } instruction
                    ? new InstructionPayload(CloudJson.String(o, "name") ?? "", instruction,
                                            Shortcut.From(o["key"]))
                    : null;
        }
    }
}

internal sealed record WordPayload(string Word) : SyncPayload
{
    internal override SyncKind Kind => SyncKind.Word;

    internal override string NaturalKey => SyncLists.Lower(Word);

    internal override JsonObject Json() => new() { ["word"] = Word };

    internal override bool Storable => Ok(Word);
}

internal sealed record AliasPayload(
    string Word,
    IReadOnlyList<string> Forms
) : SyncPayload
{
    internal override SyncKind Kind => SyncKind.Alias;

    internal override string NaturalKey => SyncLists.Lower(Word);

    internal override JsonObject Json() => new()
    {
        ["word"] = Word,
        ["forms"] = CloudJson.Strings(Forms),
    };

    /// <summary>
    /// Every form is checked, and an empty forms list is storable.
    /// </summary>
    internal override bool Storable => Ok(Word) && Forms.All(Ok);

    // sequence equality: a generated record would compare forms by reference
    public bool Equals(AliasPayload? other) =>
        other is not null && Word == other.Word && Forms.SequenceEqual(other.Forms);

    /// <summary>
    /// Equal aliases have equal word and count, so hashing only these stays consistent with the
    /// sequence-based Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Word, Forms.Count);
}

internal sealed record ReplacementPayload(
    string From,
    string To
) : SyncPayload
{
    internal override SyncKind Kind => SyncKind.Replacement;

    /// <summary>
    /// Trimming before lowering gives " cat " and "cat" one identity, but Json keeps the untrimmed
    /// From, so their fingerprints differ.
    /// </summary>
    internal override string NaturalKey => SyncLists.Lower(From.Trim());

    internal override JsonObject Json() => new() { ["from"] = From, ["to"] = To };

    internal override bool Storable => Ok(From) && Ok(To);
}

internal sealed record SnippetPayload(
    string Trigger,
    string Text
) : SyncPayload
{
    internal override SyncKind Kind => SyncKind.Snippet;

    internal override string NaturalKey => SyncLists.SnippetKey(Trigger);

    internal override JsonObject Json() => new() { ["trigger"] = Trigger, ["text"] = Text };

    internal override bool Storable => Ok(Trigger) && Ok(Text);
}

internal sealed record InstructionPayload(
    string Name,
    string Instruction,
    Shortcut? Shortcut
) : SyncPayload
{
    internal override SyncKind Kind => SyncKind.Instruction;

    /// <summary>
    /// Name and Shortcut do not affect identity, only the fingerprint.
    /// </summary>
    internal override string NaturalKey => SyncLists.Lower(Instruction.Trim());

    /// <summary>
    /// A null Shortcut is written as a JSON null under "key".
    /// </summary>
    internal override JsonObject Json() => new()
    {
        ["name"] = Name,
        ["instruction"] = Instruction,
        ["key"] = Shortcut?.Json(),
    };

    /// <summary>
    /// The shortcut's code is not checked for NUL.
    /// </summary>
    internal override bool Storable => Ok(Name) && Ok(Instruction);
}
