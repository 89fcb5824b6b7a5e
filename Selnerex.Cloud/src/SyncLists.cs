/*
 * Turns the custom-list model into sync payloads and reconciles them with server state. Items
 * flattens the model into payloads keyed "{kind}:{id}". Dirty compares each payload's fingerprint
 * with the recorded base for its key to yield ordered deletions and upserts. Applicable drops
 * pulled items whose keys have unsent local edits, and Patch or FirstSyncPatch applies pulled
 * items to a clone of the model and returns the difference. Record then updates the bases from the
 * applied items.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>
/// The custom-list objects. A named object lives at
/// public/{kind}:{id}, id = the first 22 chars of base64url(SHA-256 of "{kind}:{natural key}").
/// Keys are compared ordinally, as UTF-16 code units.
/// </summary>
internal static class SyncLists
{
    internal const int MaxPushItems = 500;
    internal const int MaxAliasesPerWord = 8;

    internal static string Id(SyncKind kind, string naturalKey) =>
        Digest(Encoding.UTF8.GetBytes(SyncKinds.Raw(kind) + ":" + naturalKey));

    /// <summary>
    /// SHA-256 gives 32 bytes, which base64 encodes as 44 characters ending in one '='. After the
    /// URL-safe swaps and trimming, 43 remain, and the first 22 (132 bits) form the id.
    /// </summary>
    internal static string Digest(byte[] data) =>
        Convert.ToBase64String(SHA256.HashData(data))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=')[..22];

    internal static string Key(SyncKind kind, string id) => SyncKinds.Raw(kind) + ":" + id;

    /// <summary>
    /// Splits at the first colon, so the id may itself contain colons; a key with no colon or an
    /// unknown kind prefix gives null.
    /// </summary>
    internal static (SyncKind Kind, string Id)? Split(string key)
    {
        var colon = key.IndexOf(':');
        if (colon >= 0 && SyncKinds.Parse(key[..colon]) is { } kind) return (kind, key[(colon + 1)..]);
        return null;
    }

    internal static string Lower(string s) => s.Replace("İ", "i̇", StringComparison.Ordinal).ToLowerInvariant();

    /// <summary>The snippet dedupe key: lowercased, ё→е, letters/digits/marks and enclosed letters only.
    /// Iterates codepoints.</summary>
    internal static string SnippetKey(string s)
    {
        var output = new StringBuilder();
        // Example: "Ёлка, 2!" lowers to "ёлка, 2!", then ё becomes е and the comma, space and '!'
        // are dropped, giving "елка2".
        foreach (var rune in Lower(s).EnumerateRunes())
        {
            if (rune.Value == 'ё') output.Append('е');
            else if (SnippetKeepsCategory(Rune.GetUnicodeCategory(rune), rune.Value))
                output.Append(rune.ToString());
        }
        return output.ToString();
    }

    /// <summary>
    /// Of the OtherSymbol category, only code points in SnippetKeepsSymbol's ranges survive;
    /// punctuation, separators, other symbols and other number types drop out.
    /// </summary>
    static bool SnippetKeepsCategory(UnicodeCategory category, int value) => category switch
    {
        UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or
        UnicodeCategory.EnclosingMark or UnicodeCategory.DecimalDigitNumber or
        UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or
        UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or
        UnicodeCategory.OtherLetter or UnicodeCategory.LetterNumber => true,
        UnicodeCategory.OtherSymbol => SnippetKeepsSymbol(value),
        _ => false,
    };

    static bool SnippetKeepsSymbol(int value) => (value is >= 0x24B6 and <= 0x24E9)
        || (value is >= 0x1F130 and <= 0x1F149)
        || (value is >= 0x1F150 and <= 0x1F169)
        || (value is >= 0x1F170 and <= 0x1F189);

    /// <summary>Keys sorted by C#'s ordinal comparison.</summary>
    internal static void Canonical(JsonNode? node, StringBuilder output)
    {
        // Writes compact JSON recursively, with object members in ordinal key order and names
        // escaped by the JSON serializer, so member insertion order never changes the output.
        switch (node)
        {
            case null:
                output.Append("null");
                break;
            case JsonObject obj:
                output.Append('{');
                var first = true;
                foreach (var (name, value) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!first) output.Append(',');
                    first = false;
                    output.Append(JsonValue.Create(name)!.ToJsonString()).Append(':');
                    Canonical(value, output);
                }
                output.Append('}');
                break;
            case JsonArray arr:
                output.Append('[');
                for (var i = 0; i < arr.Count; i++)
                {
                    if (i > 0) output.Append(',');
                    Canonical(arr[i], output);
                }
                output.Append(']');
                break;
            default:
                output.Append(node.ToJsonString());
                break;
        }
    }

    /// <summary>
    /// Sources are added in a fixed order: words, aliases by ordinal word, replacements, snippets,
    /// then instructions. TryAdd keeps the first payload per key, so an earlier source wins a
    /// collision. Non-storable payloads, empty natural keys and aliases with no forms are skipped.
    /// </summary>
    internal static Dictionary<string, SyncPayload> Items(SyncListsModel s)
    {
        var output = new Dictionary<string, SyncPayload>(StringComparer.Ordinal);
        void Add(SyncPayload payload)
        {
            if (!payload.Storable || payload.NaturalKey.Length == 0) return;
            output.TryAdd(payload.Key, payload);
        }

        foreach (var w in s.Words) Add(new WordPayload(w));
        foreach (var word in s.Aliases.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var forms = s.Aliases[word];
            if (forms != null && forms.Count > 0) Add(new AliasPayload(word, forms));
        }
        foreach (var x in s.Replacements) Add(x);
        foreach (var x in s.Snippets) Add(x);
        foreach (var x in s.Instructions) Add(x);
        return output;
    }

    /// <summary>
    /// A key is dirty when the local fingerprint differs from the base hash. A key absent locally
    /// with no base, or with a null-hash base, compares null to null and is clean; a local item
    /// with no base is dirty.
    /// </summary>
    internal static bool IsDirty(string key, Dictionary<string, SyncPayload> local, Dictionary<string, SyncBase> bases)
    {
        local.TryGetValue(key, out var payload);
        bases.TryGetValue(key, out var @base);
        return payload?.Fingerprint != @base?.H;
    }

    internal static List<PushItem> Dirty(Dictionary<string, SyncPayload> local, Dictionary<string, SyncBase> bases,
        ISet<string>? rejected = null)
    {
        static List<PushItem> Sorted(List<PushItem> items) =>
            [.. items.OrderBy(item => Array.IndexOf(SyncKinds.All, item.Kind)).ThenBy(item => item.Id, StringComparer.Ordinal)];

        // A deletion is pushed for a base that has a hash, whose key is gone locally and parses. A
        // null-hash base records a deletion already applied and is skipped.
        var deletions = new List<PushItem>();
        foreach (var (d, e) in bases)
        {
            if (e.H != null && !local.ContainsKey(d) && Split(d) is var (dKind, dId))
                deletions.Add(new PushItem(dKind, dId, null, e.V));
        }

        var upserts = new List<PushItem>();
        foreach (var (s, payload) in local)
        {
            bases.TryGetValue(s, out var @base);
            if (payload.Fingerprint == @base?.H) continue;
            if (rejected != null && rejected.Contains(s)) continue; // poison item: push the rest of the batch, not it
            upserts.Add(new PushItem(payload.Kind, payload.Id, payload, @base?.V));
        }

        // All deletions come before upserts; each group is ordered by its kind's position in
        // SyncKinds.All, then by id ordinally.
        return [.. Sorted(deletions), .. Sorted(upserts)];
    }

    /// <summary>
    /// Pulled items for keys with unsent local changes are left out, so a pulled change never
    /// overwrites an unsent local edit.
    /// </summary>
    internal static List<PulledItem> Applicable(IEnumerable<PulledItem> pulled, Dictionary<string, SyncPayload> local,
        Dictionary<string, SyncBase> bases) =>
        [.. pulled.Where(p => !IsDirty(p.Key, local, bases))];

    internal static JsonObject? Patch(IReadOnlyCollection<PulledItem> changes, SyncListsModel s)
    {
        if (changes.Count == 0) return null;
        var model = s.Clone();
        foreach (var item in changes) model.Apply(item.Kind, item.Id, item.Payload);
        return model.PatchAgainst(s);
    }

    /// <summary>First connected sync: server deletions are ignored and aliases the server already has get
    /// the union of forms (first spelling kept, capped at 8) instead of the server's set stomping what the
    /// user just wrote.</summary>
    internal static JsonObject? FirstSyncPatch(SyncListsModel s, IEnumerable<PulledItem> server)
    {
        var model = s.Clone();
        var localItems = Items(s);
        foreach (var p in server)
        {
            if (p.Payload == null) continue;
            // Server forms come first in the union, so when both sides hold the same form spelled
            // differently the server's spelling is kept.
            if (p.Payload is AliasPayload serverAlias
                && localItems.TryGetValue(p.Key, out var mine) && mine is AliasPayload myAlias)
            {
                model.Apply(SyncKind.Alias, p.Id, new AliasPayload(serverAlias.Word,
                    UniteForms(serverAlias.Forms, myAlias.Forms)));
                continue;
            }
            model.Apply(p.Kind, p.Id, p.Payload);
        }
        return model.PatchAgainst(s);
    }

    /// <summary>
    /// Forms are deduplicated by Lower with ё folded to е, keeping the first spelling, and the cap
    /// of 8 applies after deduplication. Example: "Ёж", "ёж" and "еж" all key to "еж", so only "Ёж"
    /// remains.
    /// </summary>
    internal static List<string> UniteForms(IEnumerable<string> first, IEnumerable<string> second)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var united = new List<string>();
        foreach (var raw in first.Concat(second))
        {
            if (seen.Add(Lower(raw).Replace('ё', 'е'))) united.Add(raw);
        }
        return [.. united.Take(MaxAliasesPerWord)];
    }

    /// <summary>Rows record what the server now holds, but only while the local item still matches: an edit
    /// typed mid-round stays the diff's business. A purged row forgets the key.</summary>
    internal static void Record(IEnumerable<PulledItem> applied, Dictionary<string, SyncPayload> local,
        Dictionary<string, SyncBase> bases)
    {
        // A purged item drops its base. A live item records its version and fingerprint only while
        // the key exists locally; otherwise its base is dropped. A deletion records its version
        // with a null hash, which Dirty skips.
        foreach (var item in applied)
        {
            if (item.Purged) { bases.Remove(item.Key); continue; }
            if (item.Payload != null)
            {
                if (local.ContainsKey(item.Key))
                    bases[item.Key] = new SyncBase(item.Version, item.Payload.Fingerprint);
                else
                    bases.Remove(item.Key);
            }
            else
                bases[item.Key] = new SyncBase(item.Version, null);
        }
    }
}
