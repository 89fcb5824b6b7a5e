/*
 * Builds the pill's context menu as a list of immutable item records, with the microphone choices
 * nested as a submenu. Items reads titles from the text, devices and selection from the microphone
 * menu, and availability flags from the last-dictation menu. Each item carries an action record
 * for the caller to dispatch.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Pill;

public sealed record PillMenuItem(
    string Title,
    PillMenuAction? Action = null,
    bool Checked = false,
    IReadOnlyList<PillMenuItem>? Children = null,
    bool IsSeparator = false,
    bool Enabled = true)
{
    /// <summary>
    /// One shared instance marks a divider: no title, no action, and IsSeparator set.
    /// </summary>
    public static readonly PillMenuItem Separator = new(string.Empty, null, false, null, true);

    /// <summary>
    /// False for both a null and an empty Children list.
    /// </summary>
    public bool HasChildren => Children is { Count: > 0 };
}

public static class PillMenu
{
    public static IReadOnlyList<PillMenuItem> Items(
        PillText text,
        PillMicrophoneMenu microphones,
        PillLastDictationMenu? lastDictation = null)
    {
        // When null, all three flags are false, so Paste and Copy appear disabled and the replace
        // entry is left out.
        var dictation = lastDictation ?? new PillLastDictationMenu(false, false, false);

        var selected = microphones.SelectedId;
        // Only a selected id found among the listed devices counts as pinned; with devices a and b
        // and a selected id of c, Automatic is checked and neither device is.
        var pinned = selected is not null && microphones.Devices.Any(d => d.Id == selected);

        var sources = new List<PillMenuItem>
        {
            new(text.MenuAutomatic, new PillMenuAction.Microphone(null), Checked: selected is null || !pinned),
        };
        sources.AddRange(microphones.Devices.Select(d =>
            new PillMenuItem(d.Name, new PillMenuAction.Microphone(d.Id), Checked: d.Id == selected)));

        var items = new List<PillMenuItem>
        {
            new(text.MenuPasteLast, new PillMenuAction.PasteLast(), Enabled: dictation.Paste),
            new(text.MenuCopyLast, new PillMenuAction.CopyLast(), Enabled: dictation.Copy),
        };

        // Unlike Paste and Copy, this entry is omitted rather than disabled.
        if (dictation.AsSaid)
        {
            items.Add(new PillMenuItem(text.MenuReplaceAsSaid, new PillMenuAction.ReplaceAsSaid()));
        }

        items.Add(PillMenuItem.Separator);
        items.Add(new PillMenuItem(text.MenuMicrophone, Children: sources));
        items.Add(new PillMenuItem(text.MenuHideForAnHour, new PillMenuAction.HideForAnHour()));
        items.Add(new PillMenuItem(text.MenuResetSpot, new PillMenuAction.ResetSpot()));
        items.Add(PillMenuItem.Separator);
        items.Add(new PillMenuItem(text.MenuSettings, new PillMenuAction.OpenSettings()));

        return items;
    }
}
