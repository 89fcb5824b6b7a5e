/*
 * Each prompt string is stored as one instance holding an English and a Russian text, exposed as a
 * static field; a caller picks a field and calls For with the interface language to get the text
 * to show.
 */
namespace Selnerex.Install;

/// <summary>
/// The install and uninstall prompts' texts in the app's two interface languages; any
/// language other than "ru" gets English.
/// </summary>
public sealed class InstallText
{
    /// <summary>
    /// Both texts are set once in the constructor and never change afterwards.
    /// </summary>
    readonly string en, ru;

    /// <summary>
    /// The constructor is private, so the static fields below are the only instances there can be.
    /// </summary>
    InstallText(string en, string ru) { this.en = en; this.ru = ru; }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "RU" or "ru-RU" get the English text; only
    /// the plain lower-case "ru" selects Russian.
    /// </summary>
    public string For(string lang) => lang == "ru" ? ru : en;

    public static readonly InstallText AskTitle = new("Install Selnerex?", "Установить Selnerex?");
    /// <summary>
    /// Each constructor call takes the English text first and the Russian text second, matching the
    /// parameter order above.
    /// </summary>
    public static readonly InstallText AskMessage = new(
        "Selnerex is running from where it was downloaded. Install it for this user, so that it starts from the Start menu and keeps itself up to date?",
        "Selnerex запущен оттуда, куда был скачан. Установить его для этого пользователя, чтобы он запускался из меню «Пуск» и обновлялся сам?");
    public static readonly InstallText AskReplace = new(
        "The copy installed earlier is replaced.",
        "Установленная ранее копия будет заменена.");
    public static readonly InstallText Install = new("Install", "Установить");
    public static readonly InstallText NotNow = new("Not now", "Не сейчас");
    public static readonly InstallText UninstallTitle = new("Uninstall Selnerex?", "Удалить Selnerex?");
    public static readonly InstallText UninstallMessage = new(
        "Selnerex quits and its program, Start menu shortcut and registrations are removed. Your settings, history and models stay.",
        "Selnerex закроется, а программа, ярлык в меню «Пуск» и её регистрации будут удалены. Настройки, история и модели останутся.");
    public static readonly InstallText UninstallAct = new("Uninstall", "Удалить");
    public static readonly InstallText Cancel = new("Cancel", "Отмена");
    public static readonly InstallText Ok = new("OK", "ОК");
    public static readonly InstallText FailedTitle = new("Selnerex could not be installed", "Не удалось установить Selnerex");
    public static readonly InstallText FailedMessage = new(
        "Selnerex goes on running from where it is now. It offers to install itself again at the next start.",
        "Selnerex продолжит работать из текущего места. При следующем запуске он снова предложит установку.");
}
