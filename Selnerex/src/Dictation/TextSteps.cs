/*
 * Converts the app's settings, mode strings, model names and editing context into the
 * cross-platform text types. Each method is an independent mapping with no shared state and no
 * required call order.
 */
using Selnerex.Core.Text;
using Selnerex.Insert;

namespace Selnerex.Dictation;

/// <summary>Bridge the platform app into cross-platform text mechanics.</summary>
public static class TextSteps
{
    /// <summary>
    /// Collections are rebuilt into new lists and a new dictionary, so the result does not share
    /// collection instances with the source settings. Only the exact string "verbatim" selects
    /// Verbatim; anything else, including "Verbatim", gives Clean.
    /// </summary>
    public static TextSettings Settings(Model.Settings s) => new()
    {
        Languages = [ .. s.Languages ],
        TextMode = s.TextMode == "verbatim" ? TextMode.Verbatim : TextMode.Clean,
        Words = [ .. s.Words ],
        Aliases = s.Aliases.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value.ToList()),
        Replacements = [ .. s.Replacements.Select(r => new Replacement(r.From, r.To)) ],
        Snippets = [ .. s.Snippets.Select(x => new Core.Text.Snippet(x.Trigger, x.Text)) ],
        Instructions = [ .. s.Instructions.Select(i => new SavedInstruction(i.Name, i.Instruction)) ],
        SendContext = s.SendContext,
        StyleChat = s.StyleChat,
        StyleCode = s.StyleCode,
        IdeMode = s.IdeMode,
        LearnCorrections = s.LearnCorrections,
    };

    /// <summary>
    /// Matching is exact and case-sensitive; null or unknown strings fall back to Clean, so
    /// Mode("x") then Name gives "clean".
    /// </summary>
    public static Core.Text.DictationMode Mode(string? mode) => mode switch {
        "verbatim" => Core.Text.DictationMode.Verbatim, "edit" => Core.Text.DictationMode.Edit, _ => Core.Text.DictationMode.Clean };

    /// <summary>
    /// Any value other than Verbatim or Edit is named "clean".
    /// </summary>
    public static string Name(Core.Text.DictationMode mode) => mode switch {
        Core.Text.DictationMode.Verbatim => "verbatim", Core.Text.DictationMode.Edit => "edit", _ => "clean" };

    /// <summary>
    /// Unknown or empty model names use the Whisper route.
    /// </summary>
    public static LocalSpeechRoute Route(string model) => model switch {
        "ru" => LocalSpeechRoute.GigaAM, "en" => LocalSpeechRoute.Parakeet,
        "extended" => LocalSpeechRoute.Extended,
        "full" => LocalSpeechRoute.FullWhisper,
        _ => LocalSpeechRoute.Whisper,
    };

    /// <summary>
    /// An empty AppId becomes a null BundleID; all other fields are copied as they are.
    /// </summary>
    public static Core.Text.DictationContext Context(Insert.DictationContext c) => new()
    {
        AppName = c.AppName, BundleID = c.AppId.Length > 0 ? c.AppId : null,
        Before = c.Before, After = c.After, Selection = c.Selection,
        IsSecure = c.Secure, IsEditable = c.Editable, Multiline = c.Multiline,
    };
}
