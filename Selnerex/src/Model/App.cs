namespace Selnerex.Model;

// A user's text replacement: From is replaced by To.
public sealed record Replacement(string From, string To);

// Voice snippet: a spoken trigger phrase -> the text it expands to.
public sealed record Snippet(string Trigger, string Text);

// A user shortcut for "instruction" mode: a hotkey chord (JS KeyboardEvent.code + exactly which
// modifier keys).
public sealed record InstructionShortcut(
    string Code, bool Control, bool Option, bool Command, bool Shift) {

    // The recordable JS KeyboardEvent.code values, in a fixed order.
    public static readonly string[] KeyCodes =
        [.. "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => $"Key{c}"),
         .. "0123456789".Select(c => $"Digit{c}"),
         "Minus", "Equal", "BracketLeft", "BracketRight", "Backslash", "Semicolon", "Quote",
         "Comma", "Period", "Slash", "Backquote",
         .. Enumerable.Range(1, 20).Select(i => $"F{i}")];

    // Why this chord can't be used (a short code for the page to phrase in the user's language), or
    // null when it's fine. Two chords are reserved, and keys other than F1-F12 need modifiers.
    public string? Problem {
        get {
            // Matching is exact and case-sensitive, so "keyA" or "F21" counts as unknown.
            if (!KeyCodes.Contains(Code)) return "unknownKey";
            if (Option && Shift && !Control && !Command && Code is "KeyV" or "KeyC") return "reserved";
            if (Control && Option && Shift && !Command && Code == "KeyV") return "reserved";
            // Shift is not counted. F1-F12 need at least one of these three, F13-F20 none, and
            // every other key at least two: Control+Shift+KeyA counts 1 and is rejected, while
            // Control+Option+KeyA counts 2 and passes.
            int mods = (Control ? 1 : 0) + (Option ? 1 : 0) + (Command ? 1 : 0);
            // A bare function key (nothing to type) is a chord on its own; letters, digits and
            // punctuation always need a modifier or they'd type instead of triggering.
            if (Code.Length > 1 && Code[0] == 'F' && int.TryParse(Code[1..], out int f))
                return f < 13 && mods < 1 ? "needsModifiers" : null;
            return mods < 2 ? "needsModifiers" : null;
        }
    }

    public System.Text.Json.Nodes.JsonObject ToJson() => new() {
        ["code"] = Code, ["control"] = Control, ["option"] = Option,
        ["command"] = Command, ["shift"] = Shift,
    };

    public static InstructionShortcut? FromJson(System.Text.Json.Nodes.JsonNode? node)
    {
        // The code is not checked here; an unknown or disallowed key is caught by Problem when the
        // list is cleaned.
        if (node is not System.Text.Json.Nodes.JsonObject o
            || o["code"] is not System.Text.Json.Nodes.JsonValue c
            || !c.TryGetValue(out string? code)) return null;
        // Only a JSON true counts; a missing field, "true" as a string, or 1 all read as false.
        static bool B(System.Text.Json.Nodes.JsonNode? n) => n is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
        return new InstructionShortcut(code, B(o["control"]), B(o["option"]), B(o["command"]), B(o["shift"]));
    }
}

// One user "instruction" mode: the spoken instruction applied to whatever was just dictated.
public sealed record SavedInstruction(string Name, string Instruction, InstructionShortcut? Key)
{
    public System.Text.Json.Nodes.JsonObject ToJson() => new() {
        ["name"] = Name, ["instruction"] = Instruction,
        ["key"] = Key?.ToJson(),
    };

    public static SavedInstruction? FromJson(System.Text.Json.Nodes.JsonObject o)
    {
        // A row without a string instruction is dropped; a missing or non-string name becomes
        // empty.
        if (o["instruction"] is not System.Text.Json.Nodes.JsonValue v
            || !v.TryGetValue(out string? instruction)) return null;
        return new SavedInstruction(
            o["name"] is System.Text.Json.Nodes.JsonValue nv && nv.TryGetValue(out string? name) ? name : "",
            instruction, InstructionShortcut.FromJson(o["key"]));
    }

    // Trims, applies the length caps and the 20-row cap; a chord with a problem or one already
    // taken by an earlier row is dropped (the row itself stays).
    public static List<SavedInstruction> Cleaned(IEnumerable<SavedInstruction> list)
    {
        var seen = new HashSet<InstructionShortcut>();
        var clean = new List<SavedInstruction>();
        foreach (var it in list)
        {
            // The cap counts kept rows, so skipped rows don't use it up.
            if (clean.Count >= Settings.MaxInstructions) break;
            var name = it.Name.Trim();
            var instruction = it.Instruction.Trim();
            if (instruction.Length == 0 || Settings.Length(instruction) > Settings.MaxInstructionLength || Settings.Length(name) > Settings.MaxInstructionNameLength) continue;
            var key = it.Key;
            // Problem is checked first, so a rejected chord never claims a place in seen; record
            // equality compares all five fields, and the earliest row keeps the chord.
            if (key is not null && (key.Problem is not null || !seen.Add(key))) key = null;
            clean.Add(new SavedInstruction(name, instruction, key));
        }
        return clean;
    }
}
