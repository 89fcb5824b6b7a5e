namespace Selnerex.Pill;

using System;
using System.Globalization;

/// <summary>
/// The strings the pill shows — everything a person sees around a dictation.
/// Russian follows the UI language, not the Windows one.
/// </summary>
public sealed class PillText
{
    /// <summary>
    /// Shared instances, so For hands back the same object for each language rather than building
    /// one per call.
    /// </summary>
    public static readonly PillText English = new PillText(PillLang.En);
    public static readonly PillText Russian = new PillText(PillLang.Ru);

    /// <summary>The strings for one language.</summary>
    public PillText(PillLang lang) => this.Lang = lang;

    /// <summary>The language these strings are in.</summary>
    public PillLang Lang { get; }

    /// <summary>
    /// The strings for a UI language id ("en" or "ru"); anything else falls
    /// back to English.
    /// </summary>
    public static PillText For(string language)
        => LangFrom(language) == PillLang.Ru ? Russian : English;

    /// <summary>Which language a UI language id is in; anything else is English.</summary>
    public static PillLang LangFrom(string language)
        => (language ?? "").Trim().StartsWith("ru", StringComparison.OrdinalIgnoreCase)
            ? PillLang.Ru
            : PillLang.En;

    /// <summary>
    /// Both wordings are always passed in, and Lang alone decides which is returned; a new language
    /// needs a new branch here.
    /// </summary>
    private string S(string en, string ru) => this.Lang == PillLang.Ru ? ru : en;

    // MARK: - One piece each

    /// <summary>Still listening — the timer is the place people watch.</summary>
    public string Listening => this.S("Listening…", "Слушаю…");

    /// <summary>Between recording and the text arriving.</summary>
    public string Polishing => this.S("Polishing…", "Шлифую текст…");

    /// <summary>The words are in the app.</summary>
    public string Inserted => this.S("Inserted", "Вставлено");

    /// <summary>The Ctrl+Z chance.</summary>
    public string UndoHint => this.S("Ctrl+Z – undo", "Ctrl+Z – отменить");

    /// <summary>The edit flow waiting for the voice command.</summary>
    public string VoiceEdit => this.S("What to change?", "Что изменить?");

    /// <summary>On the clipboard, not in the app.</summary>
    public string Copied => this.S("Copied", "Скопировано");

    /// <summary>What a person does next with a copied result.</summary>
    public string PasteHint => this.S("Ctrl+V – paste", "Ctrl+V – вставить");

    /// <summary>Someone taught the list a name.</summary>
    public string Learned => this.S("Learned", "Запомнил");

    /// <summary>No internet; the recognition ran on this computer.</summary>
    public string Offline => this.S("Offline", "Нет сети");

    /// <summary>Detail under the Offline banner.</summary>
    public string OfflineDetail => this.S("recognised on this PC", "распознано на этом компьютере");

    /// <summary>The recognition model is still loading.</summary>
    public string Draft => this.S("Model loading", "Модель загружается");

    /// <summary>Detail under the model banner.</summary>
    public string DraftDetail => this.S("try again in a moment", "попробуйте чуть позже");

    /// <summary>The recording heard nothing.</summary>
    public string Silence => this.S("Can’t hear you", "Вас не слышно");

    /// <summary>The detail's fallback when the microphone is not named.</summary>
    public string SilenceNoMic => this.S("check the microphone", "проверьте микрофон");

    /// <summary>Today's free quota is spent.</summary>
    public string Limit => this.S("Today’s limit reached", "Лимит на сегодня исчерпан");

    /// <summary>An insert that was refused.</summary>
    public string NotInserted => this.S("Not inserted", "Не вставлено");

    /// <summary>The dictation was called off.</summary>
    public string Cancelled => this.S("Cancelled", "Отменено");

    /// <summary>The restore chord, for people who know they can get it back.</summary>
    public string RestoreHint => this.S("Alt+Shift+V to restore", "Alt+Shift+V, чтобы вернуть");

    /// <summary>The same, from the menu.</summary>
    public string RestoreFromMenu => this.S("restore it from the menu", "вернуть можно из меню");

    /// <summary>The stop control and its name.</summary>
    public string Stop => this.S("Stop", "Остановить");

    /// <summary>The hands-free recording, for the screen reader.</summary>
    public string HandsFree => this.S("Hands-free", "Без рук");

    /// <summary>How a hands-free countdown announces itself to the screen reader.</summary>
    public string HandsFreeLeft => this.S("left", "до конца");

    /// <summary>The hands-free countdown's end, before the seconds.</summary>
    public string HandsFreeEnds => this.S("then stops and inserts", "потом вставлю");

    /// <summary>What the quiet pill offers on hover.</summary>
    public string HoverLead => this.S("Hold", "Держите");

    /// <summary>The quiet pill's microphone button.</summary>
    public string MicButton => this.S("Hands-free dictation", "Диктовка без рук");

    // MARK: - The menu

    /// <summary>The menu's group above its recent microphones.</summary>
    public string MenuMicrophone => this.S("Microphone", "Микрофон");

    /// <summary>The menu's "no specific microphone" — the system picks.</summary>
    public string MenuAutomatic => this.S("Automatic", "Авто");

    /// <summary>The quiet pill, away for an hour.</summary>
    public string MenuHideForAnHour => this.S("Hide for an hour", "Скрыть на час");

    /// <summary>Forgetting a dragged spot of the quiet pill.</summary>
    public string MenuResetSpot => this.S("Back to top centre", "Вернуть наверх по центру");

    /// <summary>The preferences window.</summary>
    public string MenuSettings => this.S("Settings…", "Настройки…");

    /// <summary>Pasting the last remembered transcript again.</summary>
    public string MenuPasteLast => this.S("Paste last dictation", "Вставить последнюю диктовку");

    /// <summary>Copying the last remembered transcript for another place.</summary>
    public string MenuCopyLast => this.S("Copy last dictation", "Скопировать последнюю диктовку");

    /// <summary>Replacing the last dictation with the words as said.</summary>
    public string MenuReplaceAsSaid => this.S("Replace last dictation as said", "Заменить последнюю диктовку как сказано");

    // MARK: - Undo

    /// <summary>The undo window: the deletion.</summary>
    public string UndoDeleted => this.S("Deleted", "Удалено");

    /// <summary>Its chord: bring it back.</summary>
    public string UndoRestoreHint => this.S("Ctrl+Z – restore", "Ctrl+Z – вернуть");

    /// <summary>The undo window: the replacement as said.</summary>
    public string UndoAsSaid => this.S("Replaced as said", "Заменено как сказано");

    /// <summary>An undo that did not happen.</summary>
    public string UndoNotDone => this.S("Not undone", "Не отменено");

    /// <summary>A replacement as said that did not happen.</summary>
    public string AsSaidNotDone => this.S("Not replaced", "Не заменено");

    /// <summary>How the hold-key setting's raw names read out.</summary>
    public string KeyName(string holdKey)
    {
        // The last character is the button's digit, so "mouse4" reads "mouse 4" in English.
        if (holdKey is "mouse3" or "mouse4" or "mouse5")
        {
            return this.S("mouse ", "мышь ") + holdKey[^1];
        }

        // F13–F20 and fn carry no side. Any hold key not listed here, including an empty or
        // unknown name, reads as right Alt.
        var (side, soft) = holdKey switch
        {
            "f13" or "f14" or "f15" or "f16" or "f17" or "f18" or "f19" or "f20" => ("", holdKey.ToUpperInvariant()),
            "leftOption" => ("left", "Alt"),
            "rightShift" => ("right", "Shift"),
            "rightControl" => ("right", "Ctrl"),
            "leftControl" => ("left", "Ctrl"),
            "rightCommand" => ("right", "Win"),
            "leftCommand" => ("left", "Win"),
            "fn" => ("", "fn"),
            "leftShift" => ("left", "Shift"),
            _ => ("right", "Alt"),
        };

        // Russian swaps "left"/"right" for "слева"/"справа". A key with no side keeps an empty
        // word.
        var word = this.Lang == PillLang.Ru
            ? (side.Length == 0 ? "" : (side == "left" ? "слева" : "справа"))
            : side;

        // English puts the side first ("right Alt") and Russian puts it after ("Alt справа"). A
        // key with no side is just its name ("F13").
        return word.Length == 0
            ? soft
            : this.Lang == PillLang.Ru ? soft + " " + word : word + " " + soft;
    }

    /// <summary>One line for an undo pill, with the reason it was refused.</summary>
    public (string Text, string? Detail) Undo(UndoPill? pill)
    {
        // A missing pill and any pill kind not handled below both read as a plain "Not undone"
        // with no detail.
        switch (pill)
        {
            case null:
                return (this.UndoNotDone, null);
            case UndoPill.Deleted:
                return (this.UndoDeleted, this.UndoRestoreHint);
            case UndoPill.AsSaid:
                return (this.UndoAsSaid, this.UndoHint);
            case UndoPill.Refused r:
                // The refusal's headline depends on what was being undone: a replacement as said
                // reads "Not replaced", anything else "Not undone".
                var said = r.IsAsSaid;
                // Any refusal reason not named here reads as having no access to the app.
                var why = r.Why switch
                {
                    UndoRefusal.Nothing => this.S("no recent dictation", "нет свежей диктовки"),
                    UndoRefusal.Expired => this.S("over 30 s ago", "прошло больше 30 с"),
                    UndoRefusal.Same => this.S("already as said", "уже как сказано"),
                    UndoRefusal.Moved => this.S("not at the cursor", "текст не у курсора"),
                    UndoRefusal.Unreadable => this.S("can’t check this field", "не могу проверить поле"),
                    _ => this.S("no access to this app", "нет доступа к приложению"),
                };
                return (said ? this.AsSaidNotDone : this.UndoNotDone, why);
            default:
                return (this.UndoNotDone, null);
        }
    }

    // MARK: - Details

    /// <summary>The selection detail — null when nothing is selected.</summary>
    public string? Selected(int words)
    {
        // Zero or a negative count means nothing is selected, so there is no detail line at all.
        if (words <= 0)
        {
            return null;
        }

        // English is singular only for exactly 1. Russian picks its form from the last digits, for
        // example "выделено 21 слово" or "выделено 12 слов".
        return this.Lang == PillLang.Ru
            ? $"выделено {words} {RussianPlural(words, "слово", "слова", "слов")}"
            : words == 1 ? "1 word selected" : $"{words} words selected";
    }

    /// <summary>The silence banner's detail: the microphone's name, or the plain prompt.</summary>
    public string SilenceDetail(string? microphone)
    {
        // A name that is only whitespace counts as no microphone and falls back to the prompt.
        var name = (microphone ?? "").Trim();

        return name.Length == 0 ? this.SilenceNoMic : name;
    }

    /// <summary>A refused insert's two lines.</summary>
    public (string Text, string? Detail) Refused(RefuseReason reason) => reason switch
    {
        RefuseReason.SecureField => (this.NotInserted, this.S("password field", "поле пароля")),
        RefuseReason.ElementChanged => (this.NotInserted, this.S("the field changed", "поле сменилось")),
        RefuseReason.NoAccessibility => (this.NotInserted, this.S("no access to this app", "нет доступа к приложению")),
        RefuseReason.EditFailed => (this.S("Couldn’t change it", "Не удалось изменить"), this.S("selection kept", "выделение не тронуто")),
        RefuseReason.Empty => (this.S("Nothing to insert", "Нечего вставить"), null),
        RefuseReason.NoSpeechRecognition => (this.NotInserted, this.S("speech recognition is off", "распознавание речи выключено")),
        RefuseReason.TooBrief => (this.S("Too short", "Слишком коротко"), this.S("hold the key while you speak", "держите клавишу, пока говорите")),
        _ => (this.S("Nothing selected", "Ничего не выделено"), this.S("select text first", "сначала выделите текст")),
    };

    // MARK: - Accessibility

    /// <summary>
    /// One line for the screen reader: what the pill shows now — the silence
    /// detail names the microphone; the undo lines are the undo pill's own; the
    /// hands-free countdown reads its seconds, rounded up as its timer shows them.
    /// </summary>
    public string? Announcement(PillState state, string? microphone = null) => state switch
    {
        PillState.HandsFree { Left: { } left } => $"{this.HandsFree}, {Timer(Math.Ceiling(left))} {this.HandsFreeLeft}, {this.HandsFreeEnds}",
        PillState.Hidden or PillState.Listening or PillState.HandsFree or PillState.VoiceEdit => null,
        PillState.Polishing => this.Polishing,
        PillState.Inserted i when (i.AppName ?? "").Trim() is { Length: > 0 } name => this.S("Inserted in " + name, "Вставлено в " + name),
        PillState.Inserted => this.Inserted,
        PillState.Copied => this.Copied + ". " + this.PasteHint,
        PillState.Learned l => this.Learned + ": " + l.Word,
        PillState.Offline => this.Offline + " – " + this.OfflineDetail,
        PillState.Draft => this.Draft + " – " + this.DraftDetail,
        PillState.Silence => this.Silence + " – " + this.SilenceDetail(microphone),
        PillState.Refused r => this.Refused(r.Reason) is var (rt, rd) && rd is { }
            ? rt + " – " + rd
            : rt,
        PillState.Limit => this.Limit,
        PillState.Cancelled c => this.Cancelled + " – " + (c.Shortcut ? this.RestoreHint : this.RestoreFromMenu),
        PillState.Undo u => this.Undo(u.Pill) is var (ut, ud) && ud is { }
            ? ut + " – " + ud
            : ut,
        _ => null,
    };

    // MARK: - Units

    /// <summary>The timer's mm:ss, or h:mm:ss past an hour.</summary>
    public static string Timer(double elapsed)
    {
        // NaN and infinities count as zero, negatives clamp to zero, and fractions are dropped, so
        // 59.9 shows "0:59", never "1:00".
        var secs = double.IsFinite(elapsed) ? Math.Max(0L, (long)Math.Floor(elapsed)) : 0L;
        var h = secs / 3600;
        // Minutes wrap at 60 so they fit under the hour: 3725 seconds is 1 h, 2 min, 5 s.
        var m = secs / 60 % 60;
        var s = secs % 60;

        // Under an hour the minutes are unpadded (65 s gives "1:05", 600 s gives "10:00"). From an
        // hour on, minutes and seconds both take two digits (3725 s gives "1:02:05").
        return h > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", h, m, s)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", m, s);
    }

    /// <summary>The Russian plural that goes with n (1 слово, 2 слова, 5 слов).</summary>
    public static string RussianPlural(int n, string one, string few, string many)
    {
        // A negative count takes the same form as its positive value.
        n = Math.Abs(n);
        var tens = n % 10;
        var hundred = n % 100;
        // Numbers ending in 1 take the singular, except those ending in 11: 1, 21 and 101 give
        // "слово", while 11 and 111 fall through.
        if (tens == 1 && hundred != 11)
        {
            return one;
        }

        // Endings 2–4 take the "few" form unless the last two digits are 12–14, so 22 gives
        // "слова" and 12 gives "слов". Everything else, 0 and 5–20 included, gets "many".
        return tens >= 2 && tens <= 4 && hundred is < 12 or > 14 ? few : many;
    }
}
