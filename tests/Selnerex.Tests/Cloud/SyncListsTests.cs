using System.Text.Json.Nodes;
using Selnerex.Cloud;

namespace Selnerex.Tests.Cloud;

[TestClass]
public class SyncListsTests
{
    static JsonObject Lists(string json) => (JsonObject)JsonNode.Parse(json)!;

    [TestMethod]
    public void IdsFollowTheKindAndTheNaturalKeyOnEveryDevice()
    {
        // The formula is shared with the server and other devices: a fixed value pins it.
        Assert.AreEqual("dvcEBEm1r0SpaeVUBLRW8P", new WordPayload("foo").Id);
        Assert.AreEqual("dvcEBEm1r0SpaeVUBLRW8P", new WordPayload("FOO").Id);
        Assert.AreEqual("phTUzkKyTRaOJw3aARYiy7", new AliasPayload("Ёлка", ["ёлочка"]).Id);
        Assert.AreNotEqual(new WordPayload("foo").Id, new AliasPayload("foo", []).Id);
        // Words are not trimmed; replacements and instructions are.
        Assert.AreNotEqual(new WordPayload(" foo").Id, new WordPayload("foo").Id);
        var a = new ReplacementPayload(" Foo ", "x");
        var b = new ReplacementPayload("foo", "y");
        Assert.AreEqual(a.Id, b.Id);
        Assert.AreNotEqual(a.Fingerprint, b.Fingerprint);
        Assert.AreEqual(new InstructionPayload("n", " Shorter ", null).Id, new InstructionPayload("m", "shorter", null).Id);
        // Snippet triggers fold case, ё and punctuation.
        Assert.AreEqual("елка2", SyncLists.SnippetKey("Ёлка, 2!"));
        Assert.AreEqual(new SnippetPayload("Ёлка, 2!", "a").Id, new SnippetPayload("елка 2", "b").Id);
        Assert.AreEqual((SyncKind.Word, "abc:def"), SyncLists.Split("word:abc:def"));
        Assert.IsNull(SyncLists.Split("Word:abc"));
        Assert.IsNull(SyncLists.Split("word"));
    }

    [TestMethod]
    public void DirtyPushesDeletionsFirstInKindOrderAndSkipsRefusedUpserts()
    {
        var model = SyncListsModel.From(Lists("""
            { "words": ["b", "a", "bad\u0000"], "replacements": [{ "from": "x", "to": "y" }] }
            """));
        var local = SyncLists.Items(model);
        Assert.AreEqual(3, local.Count, "a word holding NUL is not storable");
        var wordA = new WordPayload("a");
        var goneAlias = new AliasPayload("gone", ["g"]);
        var goneWord = new WordPayload("zz");
        var replacement = new ReplacementPayload("x", "y");
        var bases = new Dictionary<string, SyncBase>(StringComparer.Ordinal)
        {
            [goneAlias.Key] = new SyncBase(5, "h1"),
            [goneWord.Key] = new SyncBase(7, "h2"),
            [wordA.Key] = new SyncBase(3, wordA.Fingerprint),
            [new SnippetPayload("s", "t").Key] = new SyncBase(2, null!),
            ["bogus:1"] = new SyncBase(1, "h3"),
        };
        var rejected = new HashSet<string> { replacement.Key, goneWord.Key };

        var dirty = SyncLists.Dirty(local, bases, rejected);

        // A refused key still goes out as a deletion; a base already gone (null hash) and an
        // unknown kind do not; a clean word does not.
        CollectionAssert.AreEqual(
            new[] { goneWord.Key, goneAlias.Key, new WordPayload("b").Key },
            dirty.Select(d => d.Key).ToArray());
        Assert.IsNull(dirty[0].Payload);
        Assert.AreEqual(7L, dirty[0].BaseVersion);
        Assert.IsNull(dirty[2].BaseVersion);
        var json = dirty[1].Json();
        Assert.IsTrue(json.ContainsKey("payload") && json["payload"] is null);
        Assert.AreEqual("alias", (string?)json["kind"]);
    }

    [TestMethod]
    public void PulledItemsSkipLocalEditsAndRecordWhatLanded()
    {
        var snapshot = SyncListsModel.From(Lists("""{ "words": ["mine", "old"], "aliases": { "old": ["o"] } }"""));
        var local = SyncLists.Items(snapshot);
        var mine = new WordPayload("mine");
        var old = new WordPayload("old");
        var bases = new Dictionary<string, SyncBase>(StringComparer.Ordinal)
        {
            [mine.Key] = new SyncBase(1, "edited since"),
            [old.Key] = new SyncBase(1, old.Fingerprint),
        };
        var pulled = new List<PulledItem>
        {
            new(SyncKind.Word, mine.Id, 2, new WordPayload("MINE")),
            new(SyncKind.Word, old.Id, 2, null),
            new(SyncKind.Word, new WordPayload("new").Id, 3, new WordPayload("new")),
        };

        var applicable = SyncLists.Applicable(pulled, local, bases);
        CollectionAssert.AreEqual(new[] { old.Key, new WordPayload("new").Key }, applicable.Select(p => p.Key).ToArray());

        var patch = SyncLists.Patch(applicable, snapshot)!;
        Assert.AreEqual("""["mine","new"]""", patch["words"]!.ToJsonString());
        // Aliases ride along with every words change; untouched lists stay out.
        Assert.IsTrue(patch.ContainsKey("aliases"));
        Assert.IsFalse(patch.ContainsKey("replacements"));

        var after = SyncLists.Items(SyncListsModel.From(new JsonObject { ["words"] = patch["words"]!.DeepClone() }));
        var purged = new WordPayload("purged");
        bases[purged.Key] = new SyncBase(9, "p");
        var lost = new WordPayload("lost");
        bases[lost.Key] = new SyncBase(1, "l");
        SyncLists.Record([.. applicable,
            new PulledItem(SyncKind.Word, purged.Id, 9, null, Purged: true),
            new PulledItem(SyncKind.Word, lost.Id, 4, lost)], after, bases);
        Assert.AreEqual(new SyncBase(2, null!), bases[old.Key]);
        Assert.AreEqual(new SyncBase(3, new WordPayload("new").Fingerprint), bases[new WordPayload("new").Key]);
        Assert.IsFalse(bases.ContainsKey(purged.Key));
        Assert.IsFalse(bases.ContainsKey(lost.Key), "a row whose local item is gone drops its base");
        Assert.AreEqual(new SyncBase(1, "edited since"), bases[mine.Key]);
    }

    [TestMethod]
    public void FirstSyncIgnoresServerDeletionsAndUnitesAliasForms()
    {
        var local = SyncListsModel.From(Lists("""
            { "words": ["keep"], "aliases": { "Ёлка": ["елка", "ёлочка", "f3", "f4", "f5", "f6", "f7", "f8"] } }
            """));
        var server = new List<PulledItem>
        {
            new(SyncKind.Word, new WordPayload("keep").Id, 4, null),
            new(SyncKind.Alias, new AliasPayload("ёлка", []).Id, 2, new AliasPayload("ёлка", ["Елка", "x"])),
        };

        var patch = SyncLists.FirstSyncPatch(local, server)!;

        Assert.IsFalse(patch.ContainsKey("words"));
        // The server's spelling and forms come first, "елка" folds into "Елка", and the cap is 8.
        Assert.AreEqual("""{"ёлка":["Елка","x","ёлочка","f3","f4","f5","f6","f7"]}""",
            patch["aliases"]!.ToJsonString(new System.Text.Json.JsonSerializerOptions
            { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Assert.IsNull(SyncLists.FirstSyncPatch(local, []));
    }

    [TestMethod]
    public void PayloadsParseOnlyTheirOwnShape()
    {
        JsonNode Node(string json) => JsonNode.Parse(json)!;
        Assert.IsNull(SyncPayload.Parse(SyncKind.Alias, Node("""{ "word": "a", "forms": ["b", 1] }""")));
        Assert.AreEqual(0, ((AliasPayload)SyncPayload.Parse(SyncKind.Alias, Node("""{ "word": "a", "forms": [] }"""))!).Forms.Count);
        Assert.IsNull(SyncPayload.Parse(SyncKind.Replacement, Node("""{ "from": "a" }""")));
        Assert.IsNull(SyncPayload.Parse(SyncKind.Word, Node("""["a"]""")));
        var instruction = (InstructionPayload)SyncPayload.Parse(SyncKind.Instruction,
            Node("""{ "instruction": "Be brief", "key": { "control": true } }"""))!;
        Assert.AreEqual("", instruction.Name);
        Assert.IsNull(instruction.Shortcut, "a key without a code drops only the shortcut");
        Assert.IsNull(SyncPayload.Parse(SyncKind.Instruction, Node("""{ "name": "n" }""")));
        var shortcut = new InstructionPayload("n", "i", new Shortcut("KeyB", true, false, false, true));
        Assert.AreEqual(shortcut, SyncPayload.Parse(SyncKind.Instruction, shortcut.Json()));
        Assert.AreEqual(SyncKind.Snippet, SyncKinds.Parse("snippet"));
        Assert.IsNull(SyncKinds.Parse("Snippet"));
        // Equal aliases compare by their forms, not by list identity.
        Assert.AreEqual(new AliasPayload("a", ["b"]), new AliasPayload("a", new List<string> { "b" }));
    }
}
