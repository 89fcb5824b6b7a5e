using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Selnerex.Insert;

/// <summary>
/// Choosing an insertion from what was read about the focused field.
/// Nothing here has side effects.
/// </summary>
public static class InsertPlan
{
    /// <summary>
    /// How long the paste stays in the clipboard before the previous contents
    /// come back.
    /// </summary>
    public const int RestoreDelayMs = 800;

    /// <summary>
    /// The same interval for targets that read the clipboard late, and for
    /// pastes that keep their text (see <see cref="KeepReason"/>).
    /// </summary>
    public const int LateRestoreDelayMs = 1500;

    /// <summary>UI Automation control types that have no text for the writing tools to work on.</summary>
    public static readonly IReadOnlySet<int> NoTextRoles = new HashSet<int>
    {
        // Button, Calendar, CheckBox, Hyperlink, Image, ListItem, List, Menu, MenuBar, MenuItem
        50000, 50001, 50002, 50005, 50006, 50007, 50008, 50009, 50010, 50011,
        // ProgressBar, RadioButton, ScrollBar, Slider, StatusBar, Tab, TabItem, ToolBar, ToolTip, Tree
        50012, 50013, 50014, 50015, 50017, 50018, 50019, 50021, 50022, 50023,
        // TreeItem, Thumb, DataGrid, DataItem, SplitButton, Header, HeaderItem, Table, TitleBar, Separator
        50024, 50027, 50028, 50029, 50031, 50034, 50035, 50036, 50037, 50038,
    };

    /// <summary>
    /// UI Automation control types that hold controls and page text together
    /// (Custom, Group, Document, Window, Pane). A focused element of one of
    /// these on a page is the page.
    /// </summary>
    public static readonly IReadOnlySet<int> ContainerRoles = new HashSet<int>
    {
        50025, 50026, 50030, 50032, 50033,
    };

    /// Whether the focused field takes text, as far as the reading tells.
    public static Editability Target(FieldFacts field, bool knownApp)
    {
        if (field.Editable)
        {
            return Editability.Editable;
        }

        // A failed read or a listed app never proves a field has no text. Those stay Unknown, so
        // Decide still pastes instead of copying only.
        return field.Read == FieldRead.Ok && NoTextRoles.Contains(field.Role) && !knownApp
            ? Editability.NotEditable
            : Editability.Unknown;
    }

    /// <summary>
    /// Rules 1-13 of the insertion design. The first rule that applies is the
    /// decision. <paramref name="knownApp"/> is whether the foreground is a
    /// listed paste target. <paramref name="intoSelf"/> is whether it is
    /// Selnerex receiving its own paste (rule 13).
    /// </summary>
    public static InsertDecision Decide(string text, FieldFacts field, InsertEnvironment env,
        bool knownApp, bool intoSelf)
    {
        // Whitespace-only text is refused before any other check, so the clipboard is never
        // touched for it.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new InsertDecision(InsertAction.Refuse, "empty");
        }

        // A secure field seen in the saved reading refuses outright. A secure input found now
        // (env.SecureNow) still allows a copy.
        if (field.Secure)
        {
            return new InsertDecision(InsertAction.Refuse, "secureField");
        }

        if (env.SecureNow)
        {
            return new InsertDecision(InsertAction.CopyOnly, "secureInput");
        }

        // Only a Changed verdict blocks here. Unknown falls through to the paste rules below.
        if (!env.SameWindow || env.Focus == FocusVerdict.Changed)
        {
            return new InsertDecision(InsertAction.CopyOnly, "focusChanged");
        }

        FieldRead read = field.Read;
        switch (Target(field, knownApp))
        {
            case Editability.NotEditable:
                return new InsertDecision(InsertAction.CopyOnly, "nonEditable");

            case Editability.Unknown:
                // Rule 13: Selnerex does not know what field is behind its own window.
                if (intoSelf && field.ElementId is null && read != FieldRead.Own)
                {
                    // A reading of our own field (FieldRead.Own) or an element id lets a paste
                    // into Selnerex go ahead.
                    return new InsertDecision(InsertAction.CopyOnly, "selfWithoutField");
                }

                // An unlisted app, a hung target or a page body gets PasteAndKeep. A listed app
                // gets PasteKnownApp, which always restores the clipboard.
                return !knownApp || Hung(field, env) || PageBody(field)
                    ? new InsertDecision(InsertAction.PasteAndKeep, "")
                    : new InsertDecision(InsertAction.PasteKnownApp, "");

            default:
                // An editable field in a hung target still pastes, but KeepReason then returns
                // "hung" and the text stays on the clipboard.
                return env.Hung
                    ? new InsertDecision(InsertAction.PasteAndKeep, "")
                    : new InsertDecision(InsertAction.Paste, "");
        }
    }

    /// <summary>
    /// Whether the target looks hung: the environment says so, or the read
    /// timed out or failed.
    /// </summary>
    public static bool Hung(FieldFacts field, InsertEnvironment env) =>
        env.Hung || field.Read is FieldRead.Timeout or FieldRead.RpcFailure;

    /// Nothing came back from asking where the caret was.
    public static bool LearnedNothing(FieldFacts field) =>
        field.ElementId is null && field.AppId.Length == 0;

    /// A large element on a web page that holds controls rather than text.
    public static bool PageBody(FieldFacts field) =>
        field.Read == FieldRead.Ok && !field.Editable
        && ContainerRoles.Contains(field.Role)
        && PasteTargets.IsWebEngine(field.AppId) && !PasteTargets.Listed(field.AppId);

    /// Why a paste keeps its text on the clipboard, or null when it restores.
    public static string? KeepReason(FieldFacts field, InsertEnvironment env)
    {
        // The first match names the reason, so a hung target with an empty reading reports "hung",
        // not "unread".
        if (Hung(field, env))
        {
            return "hung";
        }

        if (LearnedNothing(field))
        {
            return "unread";
        }

        if (PageBody(field))
        {
            return "pageBody";
        }

        // Null lets a PasteAndKeep restore after all, at LateRestoreDelayMs, for example an
        // unlisted app that gave an element id and no hung or page-body sign.
        return null;
    }

    /// <summary>
    /// Whether this insertion puts the prior clipboard back afterwards (rules
    /// 5-8).
    /// </summary>
    public static bool RestoresClipboard(InsertAction action, FieldFacts field, InsertEnvironment env) =>
        action switch
        {
            InsertAction.PasteKnownApp => true,
            InsertAction.Paste => true,
            InsertAction.PasteAndKeep => KeepReason(field, env) is null,
            _ => false,
        };

    /// The interval this insertion waits before giving the clipboard back.
    public static int RestoreDelay(InsertAction action, string appId) =>
        action == InsertAction.PasteAndKeep || PasteTargets.ReadsLate(appId)
            ? LateRestoreDelayMs : RestoreDelayMs;

    /// <summary>
    /// Comparing the focus now against what was captured before the paste.
    /// </summary>
    public static FocusVerdict Verdict(FieldFacts saved, FieldFacts now, bool knownApp)
    {
        // Two of ours is one field even when the managed tree is gone (rule 6).
        if (saved.Read == FieldRead.Own && now.Read == FieldRead.Own)
        {
            return FocusVerdict.Same;
        }

        // With no saved element there is nothing to match. Unknown does not stop a paste in
        // Decide.
        if (saved.ElementId is null)
        {
            return FocusVerdict.Unknown;
        }

        // A failed or id-less new reading gives Unknown, never Changed.
        if (now.Read != FieldRead.Ok || now.ElementId is null)
        {
            return FocusVerdict.Unknown;
        }

        if (SameElement(saved, now))
        {
            return FocusVerdict.Same;
        }

        // A foreground that never offered an editable reading has nothing
        // to compare against.
        if (Target(saved, knownApp) == Editability.Unknown)
        {
            return FocusVerdict.Same;
        }

        // On a web engine a reading that kept the saved role is taken as the
        // same field; anything else has moved (rule 6).
        return PasteTargets.IsWebEngine(saved.AppId) && saved.Role != 0
                && saved.Role == now.Role
            ? FocusVerdict.Same
            : FocusVerdict.Changed;
    }

    /// <summary>
    /// Whether both readings carry the same element id.
    /// </summary>
    public static bool SameElement(FieldFacts saved, FieldFacts now)
    {
        int[]? then = saved.ElementId;
        int[]? one = now.ElementId;
        // Two null ids never count as the same element.
        return then is not null && one is not null && then.AsSpan().SequenceEqual(one);
    }

    /// Whether the caret is still where it was: the same element (or both
    /// ours) with the same selection and the same text around it.
    public static bool AtOriginalCaret(FieldFacts saved, FieldFacts now) =>
        (SameElement(saved, now)
            || saved.Read == FieldRead.Own && now.Read == FieldRead.Own)
        && saved.Selection == now.Selection
        && saved.Before == now.Before
        && saved.After == now.After;

    /// <summary>
    /// The verdict and its post-conditions, read once so the callers share
    /// what they compute. Without the same window or a new reading the focus
    /// is unknown.
    /// </summary>
    public static InsertEnvironment Environment(FieldFacts saved, FieldFacts? now,
        bool sameWindow, bool knownApp)
    {
        // Without the same window, Decide copies only ("focusChanged") whatever the verdict, so
        // the other fields stay false.
        if (!sameWindow || now is null)
        {
            return new InsertEnvironment(sameWindow, FocusVerdict.Unknown, false, false, false);
        }

        // Hung comes only from the new reading, not the saved one.
        bool hung = now.Read is FieldRead.Timeout or FieldRead.RpcFailure;
        FocusVerdict focus = Verdict(saved, now, knownApp);
        // Secure only counts when the new read succeeded. A timed-out read cannot mark the input
        // secure.
        bool secure = now.Read == FieldRead.Ok && now.Secure;
        // OriginalCaret needs a Same verdict first. A Same reached through the role match at a web
        // engine still fails here unless Selection, Before and After all match.
        return new InsertEnvironment(true, focus, focus == FocusVerdict.Same
            && AtOriginalCaret(saved, now), secure, hung);
    }

    /// <summary>What rule 5 may dispatch at, given where the focus is (rule 4).</summary>
    public static FitAt Fit(InsertDecision decision, FieldFacts saved, InsertEnvironment env) =>
        decision.Action is InsertAction.Paste or InsertAction.PasteAndKeep
        && saved.Editable && env.Focus == FocusVerdict.Same
            ? env.OriginalCaret ? FitAt.KeyDown : FitAt.Now
            : FitAt.None;

    /// <summary>
    /// What an edit does with it (rule 11). An edit refuses where the focus or
    /// the caret has moved.
    /// </summary>
    public static InsertDecision ForEdit(InsertDecision decision, FieldFacts saved,
        InsertEnvironment env)
    {
        switch (decision.Action)
        {
            // An edit never copies, so a copy forced by secure input becomes a refusal.
            case InsertAction.CopyOnly when decision.Reason == "secureInput":
                return new InsertDecision(InsertAction.Refuse, "secureField");

            // Focus that moved during an edit refuses rather than copying the text away.
            case InsertAction.CopyOnly when decision.Reason == "focusChanged":
                return new InsertDecision(InsertAction.Refuse, "editFailed");

            case InsertAction.PasteKnownApp or InsertAction.Paste or InsertAction.PasteAndKeep:
                // A paste into a saved field that was not editable becomes a copy. This includes
                // PasteKnownApp chosen under Unknown editability. A moved focus or caret refuses.
                return !saved.Editable
                    ? new InsertDecision(InsertAction.CopyOnly, "nonEditable")
                    : env.Focus != FocusVerdict.Same || !env.OriginalCaret
                        ? new InsertDecision(InsertAction.Refuse, "editFailed")
                        : decision;

            default:
                // Refusals and the other copy reasons ("nonEditable", "selfWithoutField") pass
                // through unchanged.
                return decision;
        }
    }
}

/// <summary>
/// The list of apps Selnerex treats as paste targets. It is a product policy
/// list, not detected data: see rule 9 of the insertion design. AppId is the
/// executable name of the process, lowercased. Roles and control types are
/// never used to match a process.
/// </summary>
public static class PasteTargets
{
    /// <summary>
    /// The comparer ignores case, so an AppId in any casing still matches. Listed also rejects an
    /// empty AppId.
    /// </summary>
    private static readonly HashSet<string> Listed_ = new(StringComparer.OrdinalIgnoreCase)
    {
        // IDEs and editors.
        "code.exe", "code - insiders.exe", "vscodium.exe", "cursor.exe", "windsurf.exe",
        "zed.exe", "sublime_text.exe",
        "idea64.exe", "pycharm64.exe", "webstorm64.exe", "rider64.exe", "goland64.exe",
        "clion64.exe", "phpstorm64.exe", "rubymine64.exe", "datagrip64.exe", "rustrover64.exe",
        "dataspell64.exe", "studio64.exe", "fleet.exe",

        // Terminals and consoles.
        "windowsterminal.exe", "wt.exe", "openconsole.exe", "conhost.exe", "cmd.exe",
        "powershell.exe", "pwsh.exe",

        // Chat and work.
        "slack.exe", "discord.exe", "telegram.exe", "ms-teams.exe", "teams.exe",
        "whatsapp.exe", "whatsapp.root.exe", "signal.exe", "notion.exe", "obsidian.exe",
        "figma.exe", "linear.exe",

        // Office.
        "winword.exe", "excel.exe", "powerpnt.exe", "onenote.exe", "outlook.exe", "olk.exe",
    };
    /// <summary>
    /// Browsers are not on the paste-target list. Only Accepts and IsWebEngine take them.
    /// </summary>
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "brave.exe", "opera.exe", "vivaldi.exe", "arc.exe",
        "firefox.exe",
    };
    /// <summary>
    /// Every entry here is also on the paste-target list, so PageBody (web engine and not listed)
    /// can only hold for a browser.
    /// </summary>
    private static readonly HashSet<string> WebApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "code.exe", "code - insiders.exe", "vscodium.exe", "cursor.exe", "windsurf.exe",
        "slack.exe", "discord.exe", "ms-teams.exe", "signal.exe", "notion.exe", "obsidian.exe",
        "figma.exe", "linear.exe", "olk.exe",
    };

    /// <summary>
    /// Whether the app is on the paste-target list. <see cref="Accepts"/> also
    /// takes the browsers.
    /// </summary>
    public static bool Listed(string appId) => appId.Length > 0 && Listed_.Contains(appId);
    /// <summary>
    /// Accepts takes a browser, which Listed does not, so the two differ.
    /// </summary>
    public static bool Accepts(string appId) => Listed(appId) || Browsers.Contains(appId);

    /// <summary>A Chromium or Gecko process: a browser or a web-based app (rule 16).</summary>
    public static bool IsWebEngine(string appId) => Browsers.Contains(appId) || WebApps.Contains(appId);

    /// <summary>Whether the app reads the clipboard late after a paste.</summary>
    public static bool ReadsLate(string appId) => LateReaders.Contains(appId);

    /// <summary>
    /// Telegram is here but not a web engine, so a plain Paste into it still waits
    /// LateRestoreDelayMs.
    /// </summary>
    private static readonly HashSet<string> LateReaders = new(StringComparer.OrdinalIgnoreCase)
    {
        // Chromium and its shells.
        "chrome.exe", "msedge.exe", "brave.exe", "opera.exe", "vivaldi.exe", "arc.exe",
        // Firefox.
        "firefox.exe",
        // Chromium web apps.
        "slack.exe", "discord.exe", "code.exe", "cursor.exe", "windsurf.exe",
        // Electron apps.
        "notion.exe", "obsidian.exe", "ms-teams.exe", "telegram.exe",
    };
}

/// <summary>
/// Splits text into typing steps, for targets that are typed into rather
/// than pasted into.
/// </summary>
public static class TypingPieces
{
    /// <summary>The most UTF-16 units typed per keystroke group (rule 15).</summary>
    public const int MaxUnits = 20;

    /// <summary>
    /// Groups text by grapheme cluster, at most <see cref="MaxUnits"/> UTF-16
    /// units per group (rule 15); a cluster is never split. Line breaks are
    /// separate keystrokes, so each returns as a null entry; an empty
    /// paragraph returns as two.
    /// </summary>
    public static List<string?> Of(string text)
    {
        List<string?> groups = [];
        StringBuilder piece = new();
        // Enumerating text elements keeps "\r\n" as one element, so it yields one line break, not
        // two. Empty text yields an empty list.
        TextElementEnumerator cluster = StringInfo.GetTextElementEnumerator(text);
        while (cluster.MoveNext())
        {
            string part = (string)cluster.Current;
            // A line break ends the current group and adds null. Two breaks in a row add two nulls
            // with nothing between them.
            if (part is "\r\n" or "\n" or "\r" or "\u2028" or "\u2029" or "\u0085")
            {
                if (piece.Length > 0)
                {
                    groups.Add(piece.ToString());
                }
                piece.Clear();
                groups.Add(null);
                continue;
            }

            // The non-empty guard lets one cluster longer than MaxUnits stand alone as its own
            // oversized group. For example, 18 units plus a 3-unit cluster sends the 18 and starts
            // a new group with the 3.
            if (piece.Length + part.Length > MaxUnits && piece.Length > 0)
            {
                groups.Add(piece.ToString());
                piece.Clear();
            }
            piece.Append(part);
        }

        if (piece.Length > 0)
        {
            groups.Add(piece.ToString());
        }

        return groups;
    }
}
