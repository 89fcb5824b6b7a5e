/*
 * Checks SettingsStore and Settings.Apply. A missing or unreadable file loads the defaults, and a
 * saved file loads back equal by SameAs. Apply normalizes lists and drops any value that breaks
 * its rule while keeping the rest. Each test gets its own temporary folder for the settings file.
 */
using System.Text.Json.Nodes;
using Selnerex.Bridge;
using Selnerex.Model;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class SettingsStoreRulesTests
{
    private string dir = "";
    private string file = "";

    [TestInitialize]
    public void Init()
    {
        dir = Directory.CreateTempSubdirectory("selnerex-settings").FullName;
        file = Path.Combine(dir, "settings.json");
        // AppLog writes under Paths.Root; keep it in the throwaway folder.
        Paths.Root = dir;
    }

    /// <summary>
    /// Flushing the log first lets pending writes under the folder finish before Delete removes it
    /// recursively.
    /// </summary>
    [TestCleanup]
    public void Cleanup() { AppLog.Flush(); Directory.Delete(dir, true); }

    [TestMethod]
    public void MissingFileGivesTheDefaults()
    {
        var s = new SettingsStore(file).Load();
        Assert.IsTrue(s.SameAs(new Settings()));
        CollectionAssert.AreEqual(new[] { "ru", "en" }, s.Languages);
        Assert.AreEqual("rightOption", s.HoldKey);
        Assert.AreEqual("latest500", s.HistoryRetention);
    }

    [TestMethod]
    public void SavedSettingsLoadBack()
    {
        var store = new SettingsStore(file);
        var s = new Settings();
        // Languages are trimmed, lower-cased and deduplicated, and "e-n" is dropped, leaving en,
        // rus. Words keep the first spelling of each case-insensitive match. The alias keyed
        // "jira" is stored under the saved word "Jira" without the form equal to it. An empty
        // microphone id loads back as null.
        s.Apply(new JsonObject
        {
            ["languages"] = new JsonArray(" EN", "en", "rus", "e-n"),
            ["words"] = new JsonArray(" Slack ", "slack", "Jira"),
            ["aliases"] = new JsonObject { ["jira"] = new JsonArray("джира", "Jira") },
            ["snippets"] = new JsonArray(new JsonObject { ["trigger"] = "адрес.", ["text"] = "Москва" }),
            ["theme"] = "dark",
            ["handsFreeKey"] = "f13",
            ["microphoneID"] = "",
            ["onboardingStep"] = 3,
        });
        store.Save(s);
        // Flushing before another store reads the path makes the written file what Load sees.
        store.Flush();
        var back = new SettingsStore(file).Load();
        Assert.IsTrue(back.SameAs(s));
        CollectionAssert.AreEqual(new[] { "en", "rus" }, back.Languages);
        CollectionAssert.AreEqual(new[] { "Slack", "Jira" }, back.Words);
        CollectionAssert.AreEqual(new[] { "джира" }, back.Aliases["Jira"]);
        Assert.AreEqual("f13", back.HandsFreeKey);
        Assert.IsNull(back.MicrophoneID);
        Assert.AreEqual(3, back.OnboardingStep);
    }

    [TestMethod]
    public void InvalidValuesAreIgnored()
    {
        var s = new Settings();
        // Each rejected value leaves its default: unknown theme, hold key or retention, a string
        // where a boolean belongs, and a fractional step. The language list with a bad code and a
        // number yields no languages, so the default stays. Unknown keys are not carried into
        // ToJson.
        s.Apply(new JsonObject
        {
            ["theme"] = "blue",
            ["holdKey"] = "capsLock",
            ["sounds"] = "false",
            ["onboardingStep"] = 2.5,
            ["languages"] = new JsonArray("e-n", 5),
            ["historyRetention"] = "forever",
            ["handsFreeKey"] = "rightOption",
            ["keepRecordings"] = true,
            ["saveHistory"] = false,
            ["unknownKey"] = 1,
        });
        Assert.AreEqual("auto", s.Theme);
        Assert.AreEqual("rightOption", s.HoldKey);
        Assert.IsTrue(s.Sounds);
        Assert.AreEqual(0, s.OnboardingStep);
        CollectionAssert.AreEqual(new[] { "ru", "en" }, s.Languages);
        Assert.AreEqual("latest500", s.HistoryRetention);
        // A hands-free key equal to the hold key is dropped; recordings are not kept without history.
        Assert.IsNull(s.HandsFreeKey);
        Assert.IsFalse(s.KeepRecordings);
        Assert.IsFalse(s.ToJson().ContainsKey("unknownKey"));
    }

    /// <summary>
    /// Text that is not JSON, and JSON whose root is an array rather than an object, both load as
    /// defaults.
    /// </summary>
    [TestMethod]
    [DataRow("{ not json")]
    [DataRow("[1, 2]")]
    public void UnreadableFileGivesTheDefaults(string text)
    {
        File.WriteAllText(file, text);
        Assert.IsTrue(new SettingsStore(file).Load().SameAs(new Settings()));
    }
}
