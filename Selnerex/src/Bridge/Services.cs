namespace Selnerex.Bridge;

using System.Text.Json.Nodes;

using Selnerex.Model;

// What the bridge is handed: the app itself, the account, billing and the day stats. Each
// member is what Bridge.cs asks for; AppHost, CloudAccounts/AccountAdapter,
// CloudBilling/BillingAdapter and NoStats/StatsAdapter implement them.

// The daily stats behind getStats and resetStats.
public interface IStats
{
    JsonArray Days();
    void Record(HistoryItem item, IReadOnlyList<string> languages);
    void Reset();
}

// The account commands, and the account part of the page's state (null: none).
public interface IAccountServices
{
    JsonObject? State();
    Task<string?> Handle(string cmd, JsonObject args);
    void DataDeletedOnThisPC();
}

// Billing and referrals: the remembered status, and each command's value or error.
public interface IBillingServices
{
    JsonObject? Remembered();
    Task<(JsonNode? data, string? error)> Handle(string role, string cmd, JsonObject args);
}

// Everything the bridge asks of the app.
public interface IHostServices
{
    void CancelBilling(string role);
    void MicTest(bool on, string role);
    string KeyCapture(bool on, string role);
    void DeleteAllRecordings();
    void DeleteRecording(string id);
    void OnSettingsChanged(Settings now, Settings before);
    JsonObject Permissions();
    IEnumerable<Microphone> Microphones();
    JsonArray InstructionKeysFailed();
    JsonObject LaunchAtLogin();
    bool UpdatesConfigured();
    JsonObject LastDictation();
    JsonObject? UpdateReady();
    string? LocalSpeechStatus();
    JsonNode LocalModels();
    void CopyText(string text);
    Task<JsonNode?> InsertAgain(string text);
    void OnLearnedWord(string word);
    Task<JsonNode?> RequestPermission(string kind);
    void OpenPane(string kind);
    void OnFinishOnboarding();
    void OpenPlans();
    bool IsCommonTrigger(string trigger);
    Task<JsonObject> SnippetsCSVPreview(List<Snippet> current);
    Task<JsonNode?> Export(string kind);
    Task<JsonNode?> DeleteModels();
    Task<JsonNode?> DeleteModel(string model);
    string DownloadModel(string model);
    string StopModelDownload(string model);
    void OpenWindow(string? section);
    void OpenOnboarding();
    JsonNode SetLaunchAtLogin(bool on);
    void HidePillForAnHour();
    Task<string> ExportLists();
    bool CheckForUpdates();
    bool InstallUpdate();
    Task<string> ReportProblem(JsonObject args);
    string ContactSupport(string topic);
    void ResizeMenu(double height);
    void MenuAction(string action);
    JsonNode? WindowChrome(JsonObject layout);
    string Submenu(string? open, double top, double height, bool focus);
    void SubmenuHeight(double height);
    bool SubmenuBack();
    Task<string> ShareStatsImage(string png, string via);
    void OnDeleteAllData();
}
