namespace Selnerex.Model;

// The single source of truth for user settings: defaults, JSON shape and
// validation. Apply() keeps its rules: a valid value overwrites the field,
// null clears the optional fields, and unrecognized keys or invalid values
// are ignored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

public sealed class Settings
{
    // The per-field length caps, counted with Length.
    public const int MaxLanguages = 5;
    public const int MaxWords = 500;
    public const int MaxWordLength = 64;
    public const int MaxAliasesPerWord = 8;
    public const int MaxReplacements = 200;
    public const int MaxReplacementLength = 200;
    public const int MaxSnippets = 200;
    public const int MaxSnippetTriggerLength = 60;
    public const int MaxSnippetTextLength = 4000;
    public const int MaxInstructions = 20;
    public const int MaxInstructionLength = 500;
    public const int MaxInstructionNameLength = 60;
    public const int LastOnboardingStep = 6;
    public const int RecordingDays = 7;
    public const int RestoreCancelledSeconds = 15;

    // Hotkeys the helper understands.
    public static readonly string[] HoldKeys =
    [
        "rightOption", "rightCommand", "fn",
        "leftOption", "leftCommand", "leftControl", "rightControl", "leftShift", "rightShift",
        "f13", "f14", "f15", "f16", "f17", "f18", "f19", "f20", "mouse3", "mouse4", "mouse5",
    ];

    // Pill positions the helper understands.
    public static readonly string[] PillSpots = ["tl", "tc", "tr", "ml", "mr", "bl", "bc", "br"];

    // The history retention rules the helper's HistoryStore understands.
    public static readonly string[] Retentions = ["latest500", "days7", "days30"];

    // Each field's initializer is its default.
    public string HoldKey = "rightOption";                            // a HoldKeys modifier
    public string? HandsFreeKey;                                      // a HoldKeys modifier; null = tap-only hands-free
    public List<string> Languages = ["ru", "en"];                     // 1–5 ISO codes
    public string TextMode = "clean";                                 // "clean" | "verbatim"
    public List<string> Words = [];                                   // custom vocabulary: words/phrases to recognize
    public Dictionary<string, List<string>> Aliases = [];             // variants per word (telegram -> телеграм)
    public List<Replacement> Replacements = [];                       // post-recognition replacements
    public List<Snippet> Snippets = [];                               // trigger -> reusable text
    public string? MicrophoneID;                                      // CoreAudio UID; null = system default input
    public bool Sounds = true;
    public bool DuckMusic = true;                                     // mute playing music while capturing
    public string Theme = "auto";                                     // "auto" | "light" | "dark"
    public string InterfaceLanguage = "auto";                         // "auto" | "en" | "ru" | "es" | "de" | "fr" | "pt-BR"
    public bool SendContext = true;                                   // send the focused app (name + bundle id) with each recognition request
    public bool SaveHistory = true;                                   // keep a local recording history across launches
    public string HistoryRetention = "latest500";                     // "latest500" | "days7" | "days30"
    public bool Onboarded;
    public bool CloudConsent;                                         // the user explicitly agreed to cloud processing
    public string PillSpot = "tc";                                    // a PillSpots value
    public bool PillIdle = true;                                      // show the idle pill
    public int OnboardingStep;                                        // resume point if the user quits mid-setup (0 fresh, 6 done)
    public bool LearnCorrections;                                     // mine history corrections into the dictionary — local, no cloud
    public bool PolishLocalText;                                      // run the checked-in typing fixes over local-engine text — local, no cloud
    public bool KeepRecordings;                                       // also keep audio of recordings; bounded by retention
    public bool RestoreCancelled = true;                              // type a cancelled take back when pressed soon after
    public bool StyleChat = true;                                     // mirror punctuation/casing of messaging apps
    public bool StyleCode;                                            // spoken programming forms when coding
    public bool IdeMode;                                              // code-aware dictation
    public List<SavedInstruction> Instructions = [];                  // up to MaxInstructions reusable instructions

    // The native UI's language family: the setting when explicit, otherwise the
    // system language — Russian only when it is exactly "ru", English otherwise.
    public string NativeLanguage(string systemLanguage) =>
        (InterfaceLanguage == "auto" ? systemLanguage : InterfaceLanguage) == "ru" ? "ru" : "en";

    public Settings Clone()
    {
        // The JSON round trip gives a deep copy but also re-validates. A field set directly to a
        // value Apply rejects comes back as its default, e.g. Theme = "x" clones as "auto".
        return FromJson(ToJson());
    }

    // The settings left after the user deletes their data: onboarding progress,
    // the hold key and the languages survive; everything else returns to its default.
    public Settings AfterDataDeleted()
    {
        // Languages is copied, so the result never shares its list with this instance.
        return new Settings
        {
            Onboarded = Onboarded,
            OnboardingStep = OnboardingStep,
            HoldKey = HoldKey,
            Languages = new List<string>(Languages),
        };
    }

    // A lowercase language tag of two or three letters — ru, rus.
    public static bool IsLanguageTag(string s)
    {
        int n = s.Length;
        // Only ASCII a–z count, so uppercase letters and "pt-BR" fail. Apply lowercases before
        // calling this.
        return n is >= 2 and <= 3 && s.All(c => c is >= 'a' and <= 'z');
    }

    // The cap every Settings text field applies, counted in text elements.
    internal static int Length(string s) => new System.Globalization.StringInfo(s).LengthInTextElements;

    // A snippet trigger's tolerant key: lowercased, ё folded with е, and every
    // non-letter non-digit (punctuation, whitespace) dropped.
    public static string SnippetKey(string s)
    {
        // Lowering first folds capital Ё too. Marks are kept, so combining accents still count.
        // Example: "Ёлка, пожалуйста!" gives "елкапожалуйста".
        string lowered = s.ToLowerInvariant().Replace('ё', 'е');
        return System.Text.RegularExpressions.Regex.Replace(lowered, @"[^\p{L}\p{M}\p{Nd}]", "");
    }

    // Surviving words only, first entry wins after folding, at most 8 aliases per word.
    public static Dictionary<string, List<string>> CleanAliases(
        Dictionary<string, List<string>> aliases, List<string> words)
    {
        static string Folded(string t) => t.ToLowerInvariant().Replace('ё', 'е');

        var clean = new Dictionary<string, List<string>>();
        // The result is an empty map when either input is empty, so clearing Words removes every
        // alias.
        if (aliases.Count == 0 || words.Count == 0) return clean;

        var surviving = new Dictionary<string, string>();    // lowercased word -> canonical word
        // A later word with the same lowercase form overwrites the earlier one, so the last
        // spelling becomes the canonical key.
        foreach (string w in words) surviving[w.ToLowerInvariant()] = w;

        var seenVariants = new Dictionary<string, HashSet<string>>(); // canonical -> folded variants
        // Ordinal, so the culture never decides which entry wins a folded-key collision.
        foreach (string key in aliases.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            // Keys match words after trim and lowercase only, without ё folding. Several keys that
            // land on one word merge into one list, filled in ordinal key order.
            if (!surviving.TryGetValue(key.Trim().ToLowerInvariant(), out string? canonical)) continue;
            var list = clean.TryGetValue(canonical, out var existing) ? existing : new List<string>();
            // The set is seeded with the folded word itself, so a variant that matches the word up
            // to case or ё is rejected. One set is shared by every key that maps to the same word.
            var seenHere = seenVariants.TryGetValue(canonical, out var inSeen) ? inSeen : new HashSet<string> { Folded(canonical) };
            foreach (string raw in aliases[key])
            {
                // 8 matches MaxAliasesPerWord and counts across merged keys. Once it is reached,
                // the remaining variants are skipped.
                if (list.Count >= 8) break;
                // The null separator splits on any whitespace, so "  tele   gram " becomes "tele
                // gram".
                string v = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                if (v.Length == 0 || Length(v) > 64) continue;
                // A variant needs at least one letter, so "123" or "--" is dropped.
                if (!v.Any(char.IsLetter)) continue;
                if (!seenHere.Add(Folded(v))) continue;
                list.Add(v);
            }
            seenVariants[canonical] = seenHere;
            // A word whose variants were all rejected gets no entry.
            if (list.Count > 0) clean[canonical] = list;
        }
        return clean;
    }

    // Overlays `json` onto this snapshot, each key independently: valid value -> new value,
    // null -> explicit clear where the field is optional, invalid -> ignored. Partial
    // snapshots leave the fields they omit untouched.
    public void Apply(JsonObject d)
    {
        var source = new Source { Json = d };

        if (d.ContainsKey("holdKey") && ReadString("holdKey", ref source) is string holdKey && HoldKeys.Contains(holdKey)) HoldKey = holdKey;

        // A hands-free key equal to the hold key is invalid.
        if (d.ContainsKey("handsFreeKey"))
        {
            bool isClear = false;
            string? toSet = null;
            // The key is present with a JSON null value, as distinct from the key being absent.
            if (d["handsFreeKey"] == null) isClear = true;
            else if (ReadString("handsFreeKey", ref source) is string hf)
                if (hf.Length == 0) isClear = true;
                else if (HoldKeys.Contains(hf)) { isClear = true; toSet = hf; }
            // toSet stays null for a clear, and null never equals HoldKey, so a clear always
            // lands. A valid key equal to the hold key applied just above is dropped, and the
            // stored hands-free key is kept. An unknown key string leaves isClear false and
            // changes nothing.
            if (isClear && toSet != HoldKey) HandsFreeKey = toSet;
        }

        // `seen` dedups the normalized stream while building; the result is copied to a List.
        if (ReadStrings("languages", ref source) is List<string> raw)
        {
            var seenL = new HashSet<string>();
            var ls = raw
                .Select(x => x.Trim().ToLowerInvariant())
                .Where(x => IsLanguageTag(x) && seenL.Add(x))
                .ToList();
            // An empty or all-invalid list leaves Languages as they were, so Apply never empties
            // them. Dedup runs before Take, so repeats use no slot. Example: [" EN", "en", "rus",
            // "e-n"] gives ["en", "rus"].
            if (ls.Count > 0) Languages = ls.Take(MaxLanguages).ToList();
        }

        if (ReadString("textMode", ref source) is "clean" or "verbatim") TextMode = ReadString("textMode", ref source)!;

        // Non-string entries in a list are dropped.
        bool wordsChanged = false;
        if (ReadStrings("words", ref source) is List<string> words)
        {
            var seenW = new HashSet<string>();
            // Unlike languages, an empty or all-rejected list clears Words. Dedup is
            // case-insensitive and keeps the first spelling, and Take counts only survivors.
            Words = words
                .Select(w => w.Trim())
                .Where(w => w.Length > 0 && Length(w) <= MaxWordLength && seenW.Add(w.ToLowerInvariant()))
                .Take(MaxWords).ToList();
            // This is set even when the list comes out unchanged, so stored aliases are re-cleaned
            // whenever words is present.
            wordsChanged = true;
        }

        // This runs after words, so CleanAliases checks against the Words just applied. Non-array
        // values and non-string variants are dropped, and an empty object clears every alias.
        if (d["aliases"] is JsonObject aliasesJson)
        {
            // Known words only, aliases compared folded, first entry wins, 8 per word.
            var rawAliases = new Dictionary<string, List<string>>();
            foreach (var (k, v) in aliasesJson)
            {
                if (v is JsonArray arr)
                    rawAliases[k] = arr.Select(x => (x as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null)
                                       .OfType<string>().ToList();
            }
            Aliases = CleanAliases(rawAliases, Words);
        }
        else if (wordsChanged && Aliases.Count > 0)
        {
            // The aliases field was absent, but shrunken Words can orphan the stored
            // ones, so the loaded map gets the same cleanup.
            Aliases = CleanAliases(Aliases, Words);
        }

        // An entry needs a string "from". A missing or non-string "to" becomes "". A blank "from"
        // is dropped, but a kept one is stored untrimmed. The cap applies after filtering, so
        // rejected entries take no slots.
        if (d["replacements"] is JsonArray reps)
            Replacements = reps.Select(x => (x as JsonObject) is { } o
                    && (o["from"] as JsonValue)?.TryGetValue<string>(out var f) == true
                    ? new Replacement(f, (o["to"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : "")
                    : null)
                .OfType<Replacement>().Where(r => r.From.Trim().Length > 0 && Length(r.From) <= MaxReplacementLength && Length(r.To) <= MaxReplacementLength).Take(MaxReplacements).ToList();
        if (d["snippets"] is JsonArray snips)
        {
            // Triggers are deduplicated by their folded SnippetKey.
            var seenS = new HashSet<string>();
            var parsed = new List<Snippet>();
            foreach (var node in snips)
            {
                if ((node as JsonObject) is not { } o
                    || (o["trigger"] as JsonValue)?.TryGetValue<string>(out var tr) != true
                    || (o["text"] as JsonValue)?.TryGetValue<string>(out var txt) != true) continue;
                string triggerT = tr.Trim();
                // A punctuation-only difference ("аск" vs "аск.") must not split matching.
                string key = SnippetKey(triggerT);
                // The trigger cap is measured on the trimmed trigger. The text is stored untrimmed
                // but must hold something besides whitespace. A trigger with no letters or digits
                // yields an empty key and is dropped, and on a key collision the first snippet
                // wins.
                if (key.Length == 0 || Length(triggerT) > MaxSnippetTriggerLength
                    || Length(txt) > MaxSnippetTextLength || txt.Trim().Length == 0
                    || !seenS.Add(key)) continue;
                parsed.Add(new Snippet(triggerT, txt));
                // Stops at the cap, so later entries, valid or not, are never read.
                if (parsed.Count >= MaxSnippets) break;
            }
            Snippets = parsed;
        }
        if (d.ContainsKey("microphoneID"))
        {
            // Both JSON null and "" mean the system default input. A non-string value leaves the
            // field untouched.
            if (d["microphoneID"] == null) MicrophoneID = null;
            else if (ReadString("microphoneID", ref source) is string mid) MicrophoneID = mid.Length == 0 ? null : mid;
        }

        if (ReadBool("sounds", ref source) is bool snd) Sounds = snd;
        if (ReadBool("duckMusic", ref source) is bool duck) DuckMusic = duck;
        if (ReadString("theme", ref source) is "auto" or "light" or "dark") Theme = ReadString("theme", ref source)!;
        if (ReadString("interfaceLanguage", ref source) is "auto" or "en" or "ru" or "es" or "de" or "fr" or "pt-BR") InterfaceLanguage = ReadString("interfaceLanguage", ref source)!;
        if (ReadBool("sendContext", ref source) is bool ctx) SendContext = ctx;
        if (ReadBool("saveHistory", ref source) is bool save) SaveHistory = save;
        if (ReadString("historyRetention", ref source) is string ret && Retentions.Contains(ret)) HistoryRetention = ret;
        if (ReadBool("onboarded", ref source) is bool ob) Onboarded = ob;
        if (ReadBool("cloudConsent", ref source) is bool cc) CloudConsent = cc;
        if (ReadString("pillSpot", ref source) is string spot && PillSpots.Contains(spot)) PillSpot = spot;
        if (ReadBool("pillIdle", ref source) is bool pillIdle) PillIdle = pillIdle;
        // Only a JSON number that is whole and within 0..6 (LastOnboardingStep) is accepted. 3.0
        // is taken as 3, while 2.5 and the string "3" are ignored. The range check makes the int
        // cast exact.
        if (d["onboardingStep"] is JsonValue osv && osv.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && double.TryParse(osv.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double osd)
            && osd == Math.Truncate(osd) && osd is >= 0 and <= LastOnboardingStep)
            OnboardingStep = (int)osd;

        if (ReadBool("learnCorrections", ref source) is bool lc) LearnCorrections = lc;
        if (ReadBool("polishLocalText", ref source) is bool plt) PolishLocalText = plt;
        if (ReadBool("keepRecordings", ref source) is bool kr) KeepRecordings = kr;
        if (ReadBool("restoreCancelled", ref source) is bool rc) RestoreCancelled = rc;
        if (ReadBool("styleChat", ref source) is bool sc) StyleChat = sc;
        if (ReadBool("styleCode", ref source) is bool st) StyleCode = st;
        if (ReadBool("ideMode", ref source) is bool ic) IdeMode = ic;
        if (d["instructions"] is JsonArray ins)
            Instructions = SavedInstruction.Cleaned(ins.Select(x => (x as JsonObject) is { } o
                ? SavedInstruction.FromJson(o) : null).OfType<SavedInstruction>());

        // This runs after every key is read. keepRecordings true with saveHistory false in the
        // same snapshot still ends false, whatever order the JSON lists them in.
        if (!SaveHistory) KeepRecordings = false;
        if (HandsFreeKey == HoldKey) HandsFreeKey = null; // merged hot changes can pair a new hold key with a stale hands-free key
    }

    // camelCase field names; aliases are written in ordinal key order.
    public JsonObject ToJson()
    {
        var aliases = new JsonObject();
        foreach (var (word, variants) in Aliases.OrderBy(p => p.Key, StringComparer.Ordinal))
            aliases[word] = new JsonArray(variants.Select(x => (JsonNode?)x).ToArray());

        return new JsonObject
        {
            ["holdKey"] = HoldKey,
            ["handsFreeKey"] = HandsFreeKey,
            ["languages"] = new JsonArray(Languages.Select(x => (JsonNode?)x).ToArray()),
            ["textMode"] = TextMode,
            ["words"] = new JsonArray(Words.Select(x => (JsonNode?)x).ToArray()),
            ["aliases"] = aliases,
            ["replacements"] = new JsonArray(Replacements.Select(r => (JsonNode?)new JsonObject { ["from"] = r.From, ["to"] = r.To }).ToArray()),
            ["snippets"] = new JsonArray(Snippets.Select(s => (JsonNode?)new JsonObject { ["trigger"] = s.Trigger, ["text"] = s.Text }).ToArray()),
            ["microphoneID"] = MicrophoneID,
            ["sounds"] = Sounds,
            ["duckMusic"] = DuckMusic,
            ["theme"] = Theme,
            ["interfaceLanguage"] = InterfaceLanguage,
            ["sendContext"] = SendContext,
            ["saveHistory"] = SaveHistory,
            ["historyRetention"] = HistoryRetention,
            ["onboarded"] = Onboarded,
            ["cloudConsent"] = CloudConsent,
            ["pillSpot"] = PillSpot,
            ["pillIdle"] = PillIdle,
            ["onboardingStep"] = OnboardingStep,
            ["learnCorrections"] = LearnCorrections,
            ["polishLocalText"] = PolishLocalText,
            ["keepRecordings"] = KeepRecordings,
            ["restoreCancelled"] = RestoreCancelled,
            ["styleChat"] = StyleChat,
            ["styleCode"] = StyleCode,
            ["ideMode"] = IdeMode,
            ["instructions"] = new JsonArray(Instructions.Select(i => (JsonNode?)i.ToJson()).ToArray()),
            ["showDockIcon"] = true,      // always written, so the snapshot
            ["showMenuBarIcon"] = true,   // schema stays complete.
        };
    }

    public static Settings FromJson(JsonObject json)
    {
        // This starts from the defaults, so any field the JSON omits or gets wrong keeps its
        // default.
        var s = new Settings();
        s.Apply(json);
        return s;
    }

    // The whole serialized object decides equality.
    public bool SameAs(Settings other) => JsonNode.DeepEquals(ToJson(), other.ToJson());

    /// <summary>
    /// Returns null for a missing key, a JSON null or a non-string, so callers cannot tell absent
    /// keys from wrong-typed ones.
    /// </summary>
    private static string? ReadString(string key, ref Source a) => a.Json[key] is JsonValue jv && jv.TryGetValue<string>(out var value) ? value : null;
    /// <summary>
    /// Only JSON true/false are read. The string "true" or the number 1 reads as null and leaves
    /// the field unchanged.
    /// </summary>
    private static bool? ReadBool(string key, ref Source a) => a.Json[key] is JsonValue jv && (jv.GetValueKind() == System.Text.Json.JsonValueKind.True || jv.GetValueKind() == System.Text.Json.JsonValueKind.False) ? jv.GetValue<bool>() : null;
    /// <summary>
    /// Returns null, leaving the field untouched, unless the value is an array. Non-string entries
    /// are dropped, and an empty array yields an empty list.
    /// </summary>
    private static List<string>? ReadStrings(string key, ref Source a) => a.Json[key] is JsonArray jv ? jv.Select(x => (x as JsonValue)?.TryGetValue<string>(out var value) == true ? value : null).OfType<string>().ToList() : null;
    private struct Source { public JsonObject Json; }
}
