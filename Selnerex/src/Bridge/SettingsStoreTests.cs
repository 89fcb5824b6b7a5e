/*
 * Tests the JSON settings store against a fresh temporary folder for each test instance. They
 * cover defaults for a missing or malformed file, values surviving a save and reload, foreign keys
 * being kept, and folder creation. Saves are queued, so every test that reads the file calls Flush
 * first.
 */
namespace Bridge;

using System.Text.Json;
using System.Text.Json.Nodes;

using Selnerex.Bridge;
using Selnerex.Model;

[TestClass]
public sealed class SettingsStoreTests : IDisposable
{
    public SettingsStoreTests()
    {
        // A separate folder per instance keeps tests from sharing one settings file; Dispose
        // deletes it with everything inside.
        directory = Directory.CreateTempSubdirectory("selnerex-settings");
        file = Path.Combine(directory.FullName, "settings.json");
        store = new SettingsStore(file);
    }

    public void Dispose() => directory.Delete(recursive: true);

    private readonly DirectoryInfo directory;
    private readonly string file;
    private readonly SettingsStore store;

    [TestMethod]
    public void MissingFileLoadsDefaults()
    {
        var loaded = store.Load();
        AssertIs.EqualTo("mod", loaded.RecordShortcut);
        AssertIs.EqualTo(15, loaded.HistoryKeptDays);
        AssertIs.EqualTo("off", loaded.DownloadedModelDeleteAfter);
    }

    [TestMethod]
    public void SavedSettingsSurviveTheRoundTrip()
    {
        var settings = new Settings
        {
            RecordShortcut = "ctrl",
            LaunchAtStartup = false,
            HistoryKeptDays = 7,
            DownloadedModelDeleteAfter = "14d",
        };
        store.Save(settings);
        // Save only posts the write to the serial queue, so without Flush the file may not be
        // written yet when it is reloaded.
        store.Flush();

        // A new store instance shows the values came from disk, not from state held in memory.
        var loaded = new SettingsStore(file).Load();
        AssertIs.EqualTo("ctrl", loaded.RecordShortcut);
        AssertIs.False(loaded.LaunchAtStartup);
        AssertIs.EqualTo(7, loaded.HistoryKeptDays);
        AssertIs.EqualTo("14d", loaded.DownloadedModelDeleteAfter);
    }

    [TestMethod]
    public void SaveKeepsTheRestOfTheFileThisVersionDoesNotOwn()
    {
        // Keys that the Settings model may not map must survive a Load and Save, so the rewritten
        // file is checked key by key.
        File.WriteAllText(file, """{"OpenAiApiKey":"sk-1","WhenEmpty":"paste","RecordShortcut":"mod"}""");

        var loaded = store.Load();
        loaded.RecordShortcut = "ctrl";
        store.Save(loaded);
        store.Flush();

        using var document = JsonDocument.Parse(File.ReadAllText(file));
        AssertIs.EqualTo("sk-1", document.RootElement.GetProperty("OpenAiApiKey").GetString());
        AssertIs.EqualTo("paste", document.RootElement.GetProperty("WhenEmpty").GetString());
        AssertIs.EqualTo("ctrl", document.RootElement.GetProperty("RecordShortcut").GetString());
    }

    [TestMethod]
    public void UnreadableFileLoadsDefaultsWithoutThrowing()
    {
        // Unclosed JSON makes the parse throw a JsonException, which Load catches before returning
        // the defaults.
        File.WriteAllText(file, "[not an object");
        AssertIs.EqualTo("mod", store.Load().RecordShortcut);
    }

    [TestMethod]
    public void SavingCreatesTheFolderWhenItIsMissing()
    {
        // Two missing folder levels; the test expects the save itself to create them.
        var nested = new DirectoryInfo(Path.Combine(directory.FullName, "a", "b"));
        var made = new SettingsStore(Path.Combine(nested.FullName, "settings.json"));
        made.Save(new Settings { RecordShortcut = "ctrl" });
        made.Flush();
        AssertIs.True(File.Exists(Path.Combine(nested.FullName, "settings.json")));
    }
}
