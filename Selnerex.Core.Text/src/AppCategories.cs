namespace Selnerex.Core.Text;

/// <summary>
/// The kind of app a dictation lands in, from its id: on Windows the lower-case executable name,
/// such as "slack.exe".
/// </summary>
public static class AppCategories
{
    private static readonly Dictionary<string, AppCategory> Known = Table(
        (AppCategory.Code, [
            // IDEs and editors.
            "code.exe", "code - insiders.exe", "vscodium.exe", "cursor.exe", "windsurf.exe",
            "zed.exe", "sublime_text.exe", "devenv.exe",
            "idea64.exe", "pycharm64.exe", "webstorm64.exe", "rider64.exe", "goland64.exe",
            "clion64.exe", "phpstorm64.exe", "rubymine64.exe", "datagrip64.exe", "rustrover64.exe",
            "dataspell64.exe", "studio64.exe", "fleet.exe",
            // Terminals and consoles.
            "windowsterminal.exe", "wt.exe", "openconsole.exe", "conhost.exe", "cmd.exe",
            "powershell.exe", "pwsh.exe"]),
        (AppCategory.Chat, [
            "slack.exe", "discord.exe", "telegram.exe", "ms-teams.exe", "teams.exe",
            "whatsapp.exe", "whatsapp.root.exe", "signal.exe"]),
        (AppCategory.Email, ["outlook.exe", "olk.exe", "thunderbird.exe"]),
        (AppCategory.Document, ["winword.exe", "excel.exe", "powerpnt.exe", "onenote.exe", "notion.exe", "obsidian.exe"]),
        (AppCategory.Browser, ["chrome.exe", "msedge.exe", "brave.exe", "opera.exe", "vivaldi.exe", "arc.exe", "firefox.exe"]));

    private static Dictionary<string, AppCategory> Table(params (AppCategory Category, string[] Apps)[] groups)
    {
        var table = new Dictionary<string, AppCategory>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, apps) in groups)
            foreach (var app in apps) table[app] = category;
        return table;
    }

    /// <summary>The app's category; an unknown or missing id is Other.</summary>
    public static AppCategory Of(string? bundleId) =>
        bundleId is not null && Known.TryGetValue(Chars.Trim(bundleId), out var category) ? category : AppCategory.Other;

    /// <summary>The category's name in logs and stats: "chat", "code", ….</summary>
    public static string RawValue(AppCategory category) => category switch
    {
        AppCategory.Chat => "chat",
        AppCategory.Code => "code",
        AppCategory.Email => "email",
        AppCategory.Document => "document",
        AppCategory.Browser => "browser",
        _ => "other",
    };
}
