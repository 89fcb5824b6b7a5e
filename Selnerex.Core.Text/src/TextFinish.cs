using System;
using System.Linq;
using System.Threading.Tasks;

namespace Selnerex.Core.Text;

/// <summary>
/// What stands between a recognised utterance and the pasted text:
/// polishing the local words, phrase rules, punctuation, checking a
/// cloud answer, and the final finish before insertion.
/// </summary>
public static class TextFinish
{
    /// <summary>
    /// The outcome of finishing a local decode: the finished text, the raw
    /// and punctuated transcripts, the detected language, whether the
    /// phrase rules were off, and the diagnostic logs of the term, number
    /// and code passes.
    /// </summary>
    public sealed record LocalResult(
        string Text,
        string Raw,
        string Punctuated,
        string? Language,
        bool RulesOff,
        string? TermsLog,
        string? NumbersLog,
        string? CodeLog);

    public static async Task<LocalResult> LocalDecode(
        string decoded,
        string? decodedLanguage,
        LocalSpeechRoute route,
        DictationMode mode,
        DictationContext context,
        TextSettings settings,
        System.Collections.Generic.IReadOnlyList<string> names,
        CodeScope code = null,
        Func<string, Task<string>> restorePunctuation = null)
    {
        // An empty transcript returns empty texts with the rules reported on and no logs.
        string raw = LocalText.Heard(decoded, route, decodedLanguage);
        if (raw.Length == 0)
        {
            return new LocalResult("", "", "", decodedLanguage, false, null, null, null);
        }
        string language = LocalSpeechRoutes.TextLanguage(
            decodedLanguage, raw, settings.Languages);
        // False when the text's language lies outside the configured languages the rules clean.
        // Punctuation is then skipped and RulesOff is reported.
        bool rules = LocalText.Cleans(language, settings.Languages);
        string punctuated = raw;
        // Punctuation is restored only outside edit mode, with the rules on, for a route that
        // punctuates, and when a restorer is given.
        if (
            mode != DictationMode.Edit
            && rules
            && LocalText.Punctuates(route, settings.TextMode == TextMode.Clean, settings.Languages)
            && restorePunctuation != null)
        {
            punctuated = await LocalText
                .Punctuate(punctuated, restorePunctuation)
                .ConfigureAwait(false);
        }
        var termTally = new TermTally();
        var numberTally = new NumberTally();
        // Edit mode only cleans the instruction, so the term and number logs stay empty.
        string text = mode == DictationMode.Edit
            ? LocalText.Instruction(punctuated)
            : LocalText.Polish(
                punctuated,
                route,
                settings.TextMode == TextMode.Clean ? DictationMode.Clean : DictationMode.Verbatim,
                settings,
                names,
                multiline: context.Multiline,
                context.Before,
                context.After,
                format: null,
                language,
                termSwitches: null,
                termTally,
                code,
                numberTally);
        return new LocalResult(
            text,
            raw,
            punctuated,
            language,
            !rules,
            termTally.LogText,
            numberTally.LogText,
            code?.LogText);
    }

    /// <summary>
    /// The rules-only transform for a typed draft, with no model: the
    /// same settings and spoken styling as a dictation. `route` is the
    /// draft's language route when one is present, and the route for the
    /// configured languages otherwise.
    /// </summary>
    public static Recognized Draft(
        string draft,
        DictationContext context,
        TextSettings settings,
        System.Collections.Generic.IReadOnlyList<string> names,
        LocalSpeechRoute? route,
        CodeScope code = null)
    {
        var mode = settings.TextMode == TextMode.Clean ? DictationMode.Clean : DictationMode.Verbatim;
        string text = LocalText.Draft(
            draft,
            route ?? LocalSpeechRoutes.For(settings.Languages),
            mode,
            settings,
            names,
            multiline: context.Multiline,
            context.Before,
            context.After,
            format: null,
            null,
            tally: null,
            code,
            numbers: null);
        // RulesOff is judged from the draft's own language, whatever route was passed.
        bool rulesOff = !LocalText.Cleans(
            LocalText.DraftLanguage(draft, settings.Languages), settings.Languages);
        return new Recognized(text, draft, TextSource.Draft, rulesOff);
    }

    /// <summary>
    /// Whether the language of a cloud answer — chosen from the server's
    /// language and its raw text — lies outside the languages the phrase
    /// rules clean.
    /// </summary>
    public static bool CloudRulesOff(string serverLanguage, string serverRaw, TextSettings settings)
    {
        return !LocalText.Cleans(
            LocalSpeechRoutes.TextLanguage(serverLanguage, serverRaw, settings.Languages),
            settings.Languages);
    }

    /// <summary>
    /// The model's answer for an edit instruction, keeping the
    /// selection's outer spacing. Returns `null` for a blank answer.
    /// </summary>
    public static string ServerEdit(string selection, string serverText)
    {
        // A blank answer yields null rather than clearing the selection.
        if (Chars.Trim(serverText).Length == 0)
        {
            return null;
        }
        return EditGrammar.KeepingOuterSpace(selection, serverText);
    }

    /// <summary>
    /// The visible names near the caret feeding the rules' name polish —
    /// empty when the privacy setting withholds the context.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> NamesNearCaret(
        DictationContext context,
        TextSettings settings)
    {
        if (!settings.SendContext)
        {
            return new System.Collections.Generic.List<string>();
        }
        // At most 8 terms are returned.
        return VisibleTerms.Hints(context, limit: 8, code: settings.IdeMode);
    }

    /// <summary>
    /// Whether a clean-mode local result with the phrase rules on may be
    /// polished: not when a snippet expands the whole text.
    /// </summary>
    public static bool MayPolish(string local, Recognized recognized, DictationMode mode, TextSettings settings)
    {
        // True only for a clean-mode local result with the phrase rules on. When snippets exist
        // and one expands the whole text, the polish is refused, because it would rewrite the
        // expansion. With no snippets the expansion check is skipped.
        if (
            mode == DictationMode.Clean
            && recognized.Source == TextSource.Local
            && !recognized.RulesOff
            && !(
                mode != DictationMode.Edit
                && settings.Snippets.Count > 0
                && (
                    Snippets.ExpansionOf(local, settings.Snippets, recognized.Raw)
                        ?.Whole
                    ?? false))
        )
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The text a polish request sends: the punctuated transcript run
    /// through the spoken rules again, when the polish order is set, no
    /// code pass applied and a route is known. When the result would
    /// resolve a command, the local text is kept. The returned pair is
    /// (text, applied); `applied == false` carries `local` itself.
    /// </summary>
    public static (string Text, bool Applied) PolishRequest(
        string local,
        string punctuated,
        LocalSpeechRoute? route,
        DictationContext context,
        TextSettings settings,
        System.Collections.Generic.IReadOnlyList<string> names,
        bool codeApplied = false)
    {
        // Any unmet condition sends the local text unchanged and marks the polish as not applied.
        if (
            !(settings.Format.PolishOrder && !codeApplied) || punctuated is null ||
            route is not { } reportedRoute)
        {
            return (local, false);
        }
        string polished = LocalText.Spoken(
            punctuated,
            reportedRoute,
            DictationMode.Clean,
            settings,
            names,
            null,
            null);
        // When the re-spoken text would resolve as a command, the local text is sent instead, so
        // the polish cannot turn dictation into an action.
        if (LocalText.ResolvesCommand(polished, local, settings.Languages, LocalText.StartsLine(context.Before)))
        {
            return (local, false);
        }
        return (polished, true);
    }

    /// <summary>
    /// The accepted polish answer: the trimmed answer, read through the
    /// spoken rules when asked and a route is known. Returns null when no
    /// polish applied, the answer is blank, it adds lines to a single-line
    /// field while lists are formatted, or it drops snippet expansions the
    /// local words carried.
    /// </summary>
    public static string PolishAnswer(
        string answer,
        bool polishApplied,
        string requestText,
        bool readSpoken,
        string local,
        Recognized recognized,
        LocalSpeechRoute? route,
        DictationContext context,
        TextSettings settings,
        System.Collections.Generic.IReadOnlyList<string> names,
        NumberTally numbers = null)
    {
        string trimmed = Chars.Trim(answer);
        if (!polishApplied || trimmed.Length == 0)
        {
            return null;
        }
        // In a single-line field with list formatting on, an answer with more newlines than the
        // request is rejected. For example, a request with 0 newlines and an answer with 2 returns
        // null.
        if (settings.Format.Lists && !context.Multiline)
        {
            int answerLines = Chars.Of(trimmed).Count(Chars.IsNewline);
            int requestLines = Chars.Of(requestText).Count(Chars.IsNewline);
            if (answerLines > requestLines)
            {
                return null;
            }
        }
        string result = readSpoken && route is { } cleanRoute
            ? LocalText.Answered(trimmed, cleanRoute, settings, names, format: null, numbers: numbers)
            : trimmed;
        // If the local words carried snippet expansions, the answer must keep at least as many.
        // For example, 2 local expansions and 1 in the answer means the answer is rejected.
        Snippets.Expansion cloudExpansion =
            settings.Snippets.Count > 0
                ? Snippets.ExpansionOf(local, settings.Snippets, recognized.Raw)
                : null;
        if (cloudExpansion is { } whole)
        {
            int polishedHits = Snippets.ExpansionOf(result, settings.Snippets, "")?.Count ?? 0;
            if (polishedHits < whole.Count)
            {
                return null;
            }
        }
        return result;
    }

    /// <summary>
    /// The finish from a resolved text: project-term spelling, canonical
    /// case, snippet masking, replacements, app styling, and for an
    /// editable clean-mode field a text fitted to its surroundings, offered
    /// beside the finished text.
    /// </summary>
    public static FinishedText Dictation(
        Recognized recognized,
        DictationMode mode,
        DictationContext context,
        TextSettings settings,
        Func<System.Collections.Generic.IReadOnlyList<string>> names = null,
        bool followed = false,
        bool restoresPeriod = false,
        ProjectLexicon lexicon = null,
        double now = 0)
    {
        // The caret names are read at most once, and only if styling or fitting asks for them.
        // Names from the caller win, and a null from that callback falls back to the names near
        // the caret.
        var namesRead = default(Lazy<System.Collections.Generic.IReadOnlyList<string>>);
        namesRead = new Lazy<System.Collections.Generic.IReadOnlyList<string>>(
            () => names?.Invoke() ?? NamesNearCaret(context, settings)
        );

        // Edit text is not trimmed, so the outer spacing carried over from the selection survives.
        // Every other mode is trimmed first.
        string trimmed = mode == DictationMode.Edit ? recognized.Text : Chars.Trim(recognized.Text);
        // Project-term corrections, for local transcripts outside edit mode.
        if (lexicon != null && recognized.Source == TextSource.Local && mode != DictationMode.Edit)
        {
            trimmed = lexicon.Spell(trimmed, settings, mode, context, now);
        }
        // Canonical spellings, in clean mode where the phrase rules run.
        if (mode == DictationMode.Clean && !recognized.RulesOff)
        {
            trimmed = MixedSpeechSpelling.CanonicalCase(trimmed, settings);
        }
        Snippets.Expansion expansion = mode != DictationMode.Edit && settings.Snippets.Count > 0
            ? Snippets.ExpansionOf(trimmed, settings.Snippets, recognized.Raw)
            : null;
        // The masked text hides snippet expansions so that replacements and styling leave them
        // alone. Restore puts them back afterwards.
        string masked = expansion?.Masked ?? trimmed;
        // A whole-text expansion skips the replacements, since nothing outside the snippet is left
        // to replace.
        string replaced = mode == DictationMode.Edit || expansion?.Whole == true
            ? masked
            : Replacements.Apply(settings.Replacements, masked);
        // A restored period ends the text before the caret.
        DictationContext markedContext = restoresPeriod ? context with { Before = context.Before + "." } : context;
        var styled = expansion?.Whole != true && !recognized.RulesOff
            ? LocalText.Styled(
                replaced,
                markedContext,
                mode,
                settings,
                () => namesRead.Value,
                followed,
                recognized.Raw
            )
            : (replaced, null);
        // Restore yields null when styling lost the masks. The text then falls back to the plain
        // expansion, and the diagnostic records "rules dropped".
        string restored = expansion?.Restore(styled.Item1);
        string text = expansion == null ? styled.Item1 : restored ?? expansion.Plain;
        // For example "whole", or "2 in the text, rules dropped". This is null when no snippet
        // applied.
        string diagnostic = expansion == null
            ? null
            : string.Join(
                ", ",
                new[] { expansion.Whole ? "whole" : $"{expansion.Count} in the text",
                    restored == null ? "rules dropped" : null }.Where(p => p != null)
            );
        // A category whose styling left the text unchanged is marked, for example "<category> (no
        // change)".
        string category = styled.Item2 is {} c
            ? (styled.Item1 == replaced ? AppCategories.RawValue(c) + " (no change)" : AppCategories.RawValue(c))
            : null;
        // Set when app styling removed a trailing period. For example "Sounds good." becomes
        // "Sounds good".
        bool cleanPolished = styled.Item2 != null && replaced.EndsWith('.') && !styled.Item1.EndsWith('.');

        // An empty result outside edit mode returns early with no offer and no fitting.
        if (text.Length == 0 && mode != DictationMode.Edit)
        {
            return new FinishedText("", null, styled.Item2, cleanPolished, expansion, restored != null, category, diagnostic);
        }
        bool formats = mode == DictationMode.Clean
            && context.IsEditable;
        string offered = text;
        // Fitting runs only when no snippet covers the whole text and any partial expansion came
        // back intact from Restore.
        if (formats && expansion?.Whole != true && (expansion == null || restored != null))
        {
            // With an expansion, the masked styled text is fitted so its masks can still be
            // restored afterwards.
            string surface = expansion == null ? text : styled.Item1;
            string fitted = LocalText.Fitted(
                surface,
                markedContext,
                settings,
                !recognized.RulesOff ? namesRead.Value : Array.Empty<string>(),
                format: null,
                keepsCase: recognized.RulesOff);
            // If the fitted text lost a mask, the offer falls back to the finished text.
            offered = expansion == null ? fitted : expansion.Restore(fitted) ?? text;
        }
        // A null offer means fitting changed nothing.
        string finishedOffer = offered == text ? null : offered;
        // The restored period must really be inserted, not only seen by styling. A newline head
        // gets ".", and a letter, digit or opening quote or bracket gets ". ", so "then we go"
        // becomes ". then we go". Any other head gets no period. This branch sets the offer even
        // when fitting changed nothing.
        if (formats && restoresPeriod && Chars.First(offered) is { } head)
        {
            if (Chars.IsNewline(head))
            {
                finishedOffer = "." + offered;
            }
            else if (Chars.IsLetter(head) || Chars.IsNumber(head) || Chars.In(head, "«„“\"'([`"))
            {
                finishedOffer = ". " + offered;
            }
        }
        return new FinishedText(text, finishedOffer, styled.Item2, cleanPolished, expansion, restored != null, category, diagnostic);
    }

    /// <summary>
    /// The text to insert and whether it differs from the recognised
    /// text: the offered text at a verified editable caret, joined to the
    /// context before and after the caret when nothing is selected — a
    /// selection is replaced as is.
    /// </summary>
    public static (string Text, bool Joined) Insertion(
        string text,
        string offered,
        DictationContext context,
        bool atVerifiedCaret)
    {
        // Away from a verified editable caret the offer is ignored and the plain text is inserted.
        bool joins = atVerifiedCaret && context.IsEditable;
        string dropping = joins ? (offered ?? text) : text;
        // Joining only happens at an empty selection. Joined reports whether the offer replaced
        // the recognised text.
        return (
            joins && context.Selection.Length == 0
                ? TextJoin.Joined(dropping, context.Before, context.After)
                : dropping,
            dropping != text);
    }

    /// <summary>
    /// The recognised text the history keeps for a new entry: phrase
    /// replacements over the trimmed recognition. An edit revision uses
    /// <see cref="HistoryAfterEdit"/> instead.
    /// </summary>
    public static string HistoryKept(string recognizedText, TextSettings settings)
    {
        return Replacements.Apply(settings.Replacements, Chars.Trim(recognizedText));
    }

    /// <summary>
    /// The text a history entry keeps after an edit: the text when it is
    /// non-empty or the edit applied, otherwise the instruction run
    /// through the replacements.
    /// </summary>
    public static string HistoryAfterEdit(string text, bool applied, string instruction, TextSettings settings)
    {
        if (text.Length > 0 || applied)
        {
            return text;
        }
        return Replacements.Apply(settings.Replacements, instruction);
    }

    /// <summary>
    /// A spoken edit for a selection: the instruction cleaned, then the
    /// local command grammar applied to the selection. The outcome is
    /// declined when the instruction is empty or the grammar has no answer.
    /// </summary>
    public static EditOutcome VoiceEdit(string spokenInstruction, DictationContext context)
    {
        string instruction = LocalText.Instruction(spokenInstruction);
        if (instruction.Length == 0)
        {
            // The two declined flags tell the cases apart. An empty instruction is a grammar
            // decline, while a grammar with no answer is a local-edit decline.
            return new EditOutcome(null, null, NeedsServer: false, Refused: true, Instruction: instruction);
        }
        EditGrammar.Edit grammar = EditGrammar.Apply(
            instruction, context.Selection, context.Multiline);
        if (grammar is not null)
        {
            return new EditOutcome(grammar.Text, grammar.Kind, false, false, instruction);
        }
        return new EditOutcome(null, null, NeedsServer: true, Refused: false, Instruction: instruction);
    }

    /// <summary>
    /// Whether the server may carry an edit: an instruction of at most
    /// 4000 characters and a selection of at most 8000.
    /// </summary>
    public static bool ServerCanEdit(string instruction, string selection)
    {
        // Both limits are inclusive: 4000 and 8000 characters pass, 4001 and 8001 do not.
        return instruction.Length <= 4000 && !(selection.Length > 8000);
    }

    /// <summary>
    /// The edit for a saved instruction, resolved as <see cref="VoiceEdit"/>.
    /// </summary>
    public static EditOutcome SavedInstruction(SavedInstruction saved, DictationContext context)
    {
        return VoiceEdit(saved.Instruction, context);
    }
}
