/*
 * Turns raw local speech-recognition output into finished text and builds recognizer hint lists.
 * Polish is the main clean-mode pipeline, in this order: term spelling, optional code scope,
 * address normalization, flow rules with filler and revert handling, number normalization, lists,
 * then vocabulary spelling. Draft wraps Polish for a nullable route and a guessed language, and
 * Answered runs a shorter pass over replies. Punctuate restores punctuation window by window, and
 * Styled and Fitted adapt the result to the target app and caret context. Optional TermTally and
 * NumberTally objects collect counts and timings when callers pass them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
namespace Selnerex.Core.Text;

public static class LocalText
{
    /// <summary>
    /// Punctuate restores 48-word windows that share 8 words with their neighbours; Hints also
    /// reuses the 48 as a UTF-8 byte cap per hint.
    /// </summary>
    public const int PunctuationWindow = 48, PunctuationOverlap = 8;
    public const int MaxHints = 20;
    /// <summary>
    /// GigaAM gets no hints above 96,000 samples; short Whisper clips below 32,000 samples may skip
    /// names and the glossary.
    /// </summary>
    public const int GigaAMHintSamples = 96_000;
    public const int WhisperGlossaryMinSamples = 32_000;

    /// <summary>
    /// True when every configured Whisper language is ru or en, or when the given language itself
    /// is ru or en, compared after lowercasing.
    /// </summary>
    public static bool Cleans(string? language, IReadOnlyList<string> languages)
        => LocalSpeechRoutes.WhisperLanguages(languages).All(l => l is "ru" or "en")
           || language is not null && Chars.Lower(language) is "ru" or "en";
    /// <summary>
    /// Only the first configured language is turned into a Whisper preference; with no languages
    /// the preference is null.
    /// </summary>
    public static string DraftLanguage(string text, IReadOnlyList<string> languages)
        => LocalSpeechRoutes.TextLanguage(
                languages.Count > 0 ? LocalSpeechRoutes.WhisperLanguages([languages[0]]).FirstOrDefault() : null,
                text, languages);
    /// <summary>
    /// Punctuation restoration needs clean mode, a GigaAM or Whisper route and ru among the
    /// languages, compared case-insensitively.
    /// </summary>
    public static bool Punctuates(LocalSpeechRoute? route, bool clean, IReadOnlyList<string> languages)
        => clean && route is (LocalSpeechRoute.GigaAM or LocalSpeechRoute.Whisper)
           && languages.Any(l => Chars.Lower(l) == "ru");

    /// <summary>
    /// The English starter terms are added only for Whisper and only when en is among its
    /// languages.
    /// </summary>
    static IReadOnlyList<string> StarterFor(LocalSpeechRoute route, TextSettings settings)
        => route == LocalSpeechRoute.Whisper && LocalSpeechRoutes.WhisperLanguages(settings.Languages).Contains("en")
           ? TermSpelling.Starter : [];
    /// <summary>
    /// Whisper routes also strip hallucinations after trimming, with a flag set only for French;
    /// other routes are just trimmed.
    /// </summary>
    public static string Heard(string text, LocalSpeechRoute route, string? language = null)
        => LocalSpeechRoutes.UsesWhisper(route)
            ? WhisperHallucinations.Clean(Chars.Trim(text), language is not null && Chars.Lower(language) == "fr")
            : Chars.Trim(text);
    public static string Instruction(string text) => Chars.Trim(text);
    public static bool PunctuatesInstruction(LocalSpeechRoute? route, IReadOnlyList<string> languages)
        => Punctuates(route, true, languages);

    /// <summary>
    /// Texts of up to 64 words go to restore in one call; longer ones are restored window by
    /// window, and only each window's keep span is kept, so the overlap serves as context only.
    /// </summary>
    public static async Task<string> Punctuate(string text, Func<string, Task<string>> restore)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 64
        ) return await restore(text).ConfigureAwait(false);
        var result = new List<string>();
        foreach (var (range, keep) in PunctuationWindows.Windows(
        words.Length, PunctuationWindow, PunctuationOverlap
        ))
        {
            var slice = words[range.Start..range.End];
            var d = (await restore(string.Join(" ", slice)).ConfigureAwait(false)).Split(' ');
            // A changed word count means words can no longer be matched by position, so that
            // window falls back to its unpunctuated words.
            if (d.Length != slice.Length) d = slice;
            // The keep range is absolute, so it is shifted into the slice: for range 40..88 and
            // keep 44..84 this takes d[4..44].
            result.AddRange(d[(keep.Start - range.Start)..(keep.End - range.Start)]);
        }
        return string.Join(" ", result);
    }

    /// <summary>
    /// Applies vocabulary spelling, aliases and Cyrillic word handling in clean mode; other modes
    /// return the text unchanged.
    /// </summary>
    public static string Spoken(string text, LocalSpeechRoute route,
        DictationMode mode, TextSettings settings, IReadOnlyList<string> names,
        TermSwitches? termSwitches = null, TermTally? tally = null)
    {
        if (mode != DictationMode.Clean) return text;
        termSwitches ??= settings.Terms;
        // With aliases switched off an empty map is passed, so TermSpelling sees no aliases.
        var aliases = termSwitches.Aliases ? settings.Aliases : new Dictionary<string, IReadOnlyList<string>>();
        // A private tally is merged into the caller's in finally, so counts are recorded on the
        // early return and even when Apply throws.
        var tally2 = new TermSpelling.Tally();
        try
        {
            // Parakeet gets aliases only, with no vocabulary, names or held words, and no aliases
            // means no change.
            if (route == LocalSpeechRoute.Parakeet)
            {
                if (aliases.Count == 0) return text;
                return TermSpelling.Apply(text, [], null, ProtectedWords(settings), null, aliases, termSwitches.Options, tally2);
            }
            return TermSpelling.Apply(text, [.. settings.Words, .. StarterFor(route, settings)],
                                      names, ProtectedWords(settings), HeldWords(settings),
                                      aliases, termSwitches.Options, tally2);
        }
        finally { tally?.Counts.Add(tally2); }
    }

    /// <summary>
    /// Always runs term spelling as clean mode, then addresses before numbers, so number rules see
    /// addresses already rewritten.
    /// </summary>
    public static string Answered(string answer, LocalSpeechRoute route, TextSettings settings,
        IReadOnlyList<string> names, TermSwitches? termSwitches = null, TermTally? tally = null,
        FormatSwitches? format = null, NumberTally? numbers = null)
    {
        format ??= settings.Format;
        var polished = Spoken(answer, route, DictationMode.Clean, settings, names, termSwitches, tally);
        if (format.Itn) polished = ItnNumbers(ItnAddresses(polished, settings, numbers), settings, numbers);
        return LocalSpeechRoutes.Spelled(polished, settings.Words);
    }

    /// <summary>
    /// Vocabulary words, replacement sources and snippet triggers, handed to NumberRules as phrases
    /// to protect.
    /// </summary>
    public static List<string> NumberProtected(TextSettings settings) =>
        [.. settings.Words, .. settings.Replacements.Select(r => r.From), .. settings.Snippets.Select(s => s.Trigger)];
    public static string ItnAddresses(string text, TextSettings settings, NumberTally? numbers)
    {
        // Elapsed time is measured around the rule call and recorded with the counts only when a
        // NumberTally is supplied.
        var start = Stopwatch.GetTimestamp();
        var tally = new NumberRules.Tally();
        var result = NumberRules.Addresses(text, settings.Languages, NumberProtected(settings), tally);
        numbers?.Add(tally, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        return result;
    }
    public static string ItnNumbers(string text, TextSettings settings, NumberTally? numbers)
    {
        // Empty text is returned without running the rules or recording any timing.
        if (text.Length == 0) return text;
        var start = Stopwatch.GetTimestamp();
        var tally = new NumberRules.Tally();
        var result = NumberRules.Numbers(text, settings.Languages, NumberProtected(settings), tally);
        numbers?.Add(tally, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        return result;
    }
    static int Newlines(string s) => Chars.Of(s).Count(Chars.IsNewline);

    /// <summary>
    /// Decides whether the local result already acted on a spoken command: extra newlines or a
    /// dropped bare strike prove it outright, otherwise the flow rules are replayed on the spoken
    /// text and compared.
    /// </summary>
    public static bool ResolvesCommand(string spoken, string local, IReadOnlyList<string> languages, bool startsText)
    {
        if (Newlines(local) > Newlines(spoken)) return true;
        var before = FlowRules.CommandWords(spoken);
        var taken = FlowRules.CommandWords(local);
        if (FlowRules.BareStrikes.Any(p => Occurrences(p, before) > Occurrences(p, taken))) return true;
        if (!FlowRules.MayResolveCommand(before)) return false;
        // The replay disables fillers and backtracking so that only command handling can change
        // the text.
        var senior = new FlowRules.Options { Fillers = false, Backtrack = false, StartsText = startsText };
        var applied = FlowRules.Apply(spoken, languages, senior);
        if (applied == spoken) return false;
        if (Newlines(applied) > Newlines(spoken)) return true;
        var after = FlowRules.CommandWords(applied);
        // These counts come from the replayed text, not from local.
        var local_ = new Dictionary<string, int>();
        foreach (var w in after) local_[w] = local_.GetValueOrDefault(w) + 1;
        var faithful = new Dictionary<string, int>();
        foreach (var w in before) faithful[w] = faithful.GetValueOrDefault(w) + 1;
        var phrases = new Dictionary<string, string[]>();
        // Only start positions whose word became rarer after the replay are tried, with phrases of
        // one to three words, deduplicated by their joined form.
        for (var i = 0; i < before.Count; i++)
            if (faithful.GetValueOrDefault(before[i]) > local_.GetValueOrDefault(before[i]))
                for (var length = 1; length <= 3 && i + length <= before.Count; length++)
                {
                    var phrase = before.Skip(i).Take(length).ToArray();
                    if (FlowRules.IsSpokenCommand(phrase)) phrases[string.Join(" ", phrase)] = phrase;
                }
        return phrases.Values.Any(p => Occurrences(p, before) > Occurrences(p, after));
    }

    /// <summary>
    /// Counts overlapping matches: phrase [a, a] in [a, a, a] gives 2.
    /// </summary>
    static int Occurrences(IReadOnlyList<string> phrase, IReadOnlyList<string> words)
    {
        if (words.Count < phrase.Count) return 0;
        var n = 0;
        for (var i = 0; i <= words.Count - phrase.Count; i++)
        {
            var match = true;
            for (var j = 0; j < phrase.Count; j++) if (words[i + j] != phrase[j]) { match = false; break; }
            if (match) n++;
        }
        return n;
    }

    public static string Polish(string text, LocalSpeechRoute route, DictationMode mode,
        TextSettings settings, IReadOnlyList<string> names, bool multiline = false,
        string before = "", string after = "", FormatSwitches? format = null, string? language = null,
        TermSwitches? termSwitches = null, TermTally? tally = null, CodeScope? code = null,
        NumberTally? numbers = null)
    {
        format ??= settings.Format;
        // Languages outside the ru/en cleaning set, or a non-clean mode, get vocabulary spelling
        // only.
        if (!Cleans(language, settings.Languages))
            return LocalSpeechRoutes.Spelled(text, settings.Words);
        if (mode != DictationMode.Clean)
            return LocalSpeechRoutes.Spelled(text, settings.Words);
        // Parakeet gets an empty starter list, which turns off the sentence-start capitalization
        // further down.
        var starter = route == LocalSpeechRoute.Parakeet
            ? (IReadOnlyList<string>)[] : [.. settings.Words, .. names, .. StarterFor(route, settings)];
        text = Spoken(text, route, DictationMode.Clean, settings, names, termSwitches, tally);
        if (code is not null) text = code.Apply(text);
        // Addresses are normalized before the flow rules and plain numbers after them.
        if (format.Itn) text = ItnAddresses(text, settings, numbers);
        // Snapshot from before the flow rules, used to detect changes and to revert.
        var spoken = text;
        // StartsText is true when the caret's line is blank before the insertion point.
        var options = format.FlowOptions with { StartsText = StartsLine(before) };
        text = FlowRules.Apply(text, settings.Languages, options);
        // Rules that blank out real content are undone, all-filler input becomes empty, and
        // otherwise a changed text whose first letter was uppercase gets lowercase terms
        // capitalized at sentence starts.
        if (Chars.Of(text).All(Chars.IsWhitespace) && !text.Contains('\n') && !OnlyFillers(spoken, settings.Languages, options))
            text = spoken;
        else if (!Chars.Of(text).Any(c => Chars.IsLetter(c) || Chars.IsNumber(c) || Chars.IsNewline(c))
                 && OnlyFillers(spoken, settings.Languages, options))
            text = "";
        else if (starter.Count > 0 && text != spoken)
        {
            var first = Chars.Of(spoken).FirstOrDefault(Chars.IsLetter);
            if (first is not null && Chars.IsUpper(first))
                text = CapitalizingTermsAtSentenceStarts(text, starter);
        }
        if (format.Itn) text = ItnNumbers(text, settings, numbers);
        // Lists are formatted only for multiline targets and only when the Lists switch is on.
        if (multiline && format.Lists) text = ListRules.Apply(text, settings.Languages, before, after);
        return LocalSpeechRoutes.Spelled(text, settings.Words);
    }

    public static string Draft(string text, LocalSpeechRoute? route, DictationMode mode,
        TextSettings settings, IReadOnlyList<string> names, bool multiline = false,
        string before = "", string after = "", FormatSwitches? format = null,
        TermSwitches? termSwitches = null, TermTally? tally = null,
        CodeScope? code = null, NumberTally? numbers = null)
    {
        // Without a local route only vocabulary spelling applies; the language is then guessed
        // from the trimmed text.
        if (route is not LocalSpeechRoute local) return LocalSpeechRoutes.Spelled(text, settings.Words);
        var trimmed = Chars.Trim(text);
        return Polish(trimmed, local, mode, settings, names, multiline, before, after,
                      format, DraftLanguage(trimmed, settings.Languages), termSwitches, tally, code, numbers);
    }

    public static bool StartsLine(string before) =>
        Chars.Of(TextJoin.CaretLine(before)).All(Chars.IsWhitespace);

    /// <summary>
    /// Returns the styled text and the category used, or a null category when styling is off for
    /// this app or mode.
    /// </summary>
    public static (string Text, AppCategory? Style) Styled(string text, DictationContext context,
        DictationMode mode, TextSettings settings, Func<IReadOnlyList<string>> names, bool followed = false,
        string heard = "")
    {
        var category = AppCategories.Of(context.BundleID);
        if (mode != DictationMode.Clean || !settings.Styles(category)) return (text, null);
        // Non-editable browser fields are left unchanged but still report their category.
        if (category == AppCategory.Browser && !context.IsEditable) return (text, category);
        // Only code targets whose text starts with an uppercase letter protect words, and only
        // then is the names callback invoked.
        var protect = category == AppCategory.Code && Chars.IsUpper(Chars.First(text))
            ? (IReadOnlyList<string>)[.. settings.Words, .. names(), .. settings.Replacements.Select(r => r.To)]
            : [];
        var styled = AppStyle.Apply(text, category, context.Before, context.After, followed, protect, heard);
        // In IDE chat with context sending on, visible code identifiers are wrapped in backticks.
        if (category == AppCategory.Code && context.IdeChat && settings.SendContext)
            styled = CodeCommands.Backticked(styled, VisibleTerms.CodeIdentifiers(context));
        return (styled, category);
    }

    public static string Fitted(string text, DictationContext context, TextSettings settings,
        IReadOnlyList<string> names, FormatSwitches? format = null, bool keepsCase = false)
    {
        format ??= settings.Format;
        // With keepsCase the whole text is also protected from case changes at the join.
        var protect = (IReadOnlyList<string>)[.. settings.Words, .. names,
            .. settings.Replacements.Select(r => r.To), .. keepsCase ? new[] { text } : []];
        var fitted = TextJoin.Fitted(text, context.Before, context.After, protect);
        // A list item that must start its own line gets a leading newline.
        return format.Lists && ListRules.OwnLine(fitted, context.Before) ? "\n" + fitted : fitted;
    }

    /// <summary>
    /// Strips leading and trailing punctuation and symbol scalars, so "(um)," becomes "um".
    /// </summary>
    static string TrimPunctuationAndSymbols(string s)
    {
        var a = Chars.Scalars(s);
        int lo = 0, hi = a.Length;
        while (lo < hi && (Chars.IsPunctuationScalar(a[lo]) || Chars.IsSymbolScalar(a[lo]))) lo++;
        while (hi > lo && (Chars.IsPunctuationScalar(a[hi - 1]) || Chars.IsSymbolScalar(a[hi - 1]))) hi--;
        return Chars.FromScalars(a[lo..hi]);
    }
    /// <summary>
    /// True when every whitespace-separated word is punctuation only or vanishes to whitespace
    /// under the flow rules on its own.
    /// </summary>
    public static bool OnlyFillers(string text, IReadOnlyList<string> languages, FlowRules.Options? options = null)
    {
        options ??= new FlowRules.Options();
        return Chars.SplitWhitespace(text).All(w =>
        {
            var core = TrimPunctuationAndSymbols(w);
            return core.Length == 0 || Chars.Of(FlowRules.Apply(core, languages, options)).All(Chars.IsWhitespace);
        });
    }

    /// <summary>
    /// Only fully lowercase terms are used, and only ASCII lowercase first letters are raised, so
    /// "ok. kubectl runs" with the term kubectl becomes "ok. Kubectl runs".
    /// </summary>
    internal static string CapitalizingTermsAtSentenceStarts(string text, IReadOnlyList<string> terms)
    {
        var lowercased = terms.Where(t => Chars.IsLower(Chars.First(t))
                                         && !Chars.Of(t).Any(Chars.IsUpper)).ToList();
        if (lowercased.Count == 0 || !Chars.Of(text).Any(Chars.IsLower)) return text;
        var chars = Chars.Of(text);
        var fresh = true;
        var sentenceEnd = false;
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // A newline starts a new sentence, and so does whitespace after . ! ? or an ellipsis.
            if (c == "\n") { fresh = true; sentenceEnd = false; continue; }
            if (Chars.IsWhitespace(c)) { if (sentenceEnd) fresh = true; sentenceEnd = false; continue; }
            if (Chars.In(c, ".!?…")) { fresh = false; sentenceEnd = true; continue; }
            if (Chars.IsLetter(c)) {
                if (fresh && Chars.IsLower(c) && Chars.IsAscii(c)
                    && lowercased.Any(t => StartsWords(chars, i, t)))
                    chars[i] = Chars.Upper(c);
                fresh = false;
            } else if (!Chars.In(c, "«“\"(")) fresh = false;
            sentenceEnd = false;
        }
        return string.Concat(chars);
    }

    /// <summary>
    /// The term must match exactly and be followed by the end or a non-alphanumeric character, so
    /// "go" does not match "gone".
    /// </summary>
    static bool StartsWords(string[] chars, int i, string term)
    {
        var j = i;
        foreach (var s in Chars.Of(term))
        {
            if (j >= chars.Length || chars[j] != s) return false;
            j++;
        }
        return j == chars.Length || (!Chars.IsLetter(chars[j]) && !Chars.IsNumber(chars[j]));
    }

    /// <summary>
    /// Maps single lowercase Cyrillic words to their replacement target or to the vocabulary word
    /// itself, and vocabulary entries override replacements with the same key.
    /// </summary>
    internal static Dictionary<string, string> HeldWords(TextSettings settings)
    {
        var held = new Dictionary<string, string>();
        foreach (var r in settings.Replacements) if (CyrillicWord(r.From) is { } x) held[x] = r.To;
        foreach (var w in settings.Words) if (CyrillicWord(w) is { } x) held[x] = w;
        return held;
    }

    /// <summary>
    /// Replacement sources plus vocabulary words that contain Cyrillic (U+0400 to U+04FF),
    /// lowercased and split on characters that are not letters, digits or hyphens.
    /// </summary>
    internal static HashSet<string> ProtectedWords(TextSettings settings) =>
        [.. settings.Replacements.Select(r => r.From)
            .Concat(settings.Words.Where(w => w.Any(c => c is >= '\u0400' and <= '\u04FF')))
            .SelectMany(p => Chars.Split(Chars.Lower(p), c => !Chars.IsLetter(c) && !Chars.IsNumber(c) && c != "-"))];


    /// <summary>
    /// One trailing line break is dropped first; a target then needs 2 to 32 scalars, a letter
    /// first, and after it only letters, numbers or # + - ., so "C#" passes and "3D" fails.
    /// </summary>
    private static bool IsHintTarget(string s)
    {
        bool Letter(int v) => Chars.Category(v) is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter;
        bool Number(int v) => Chars.Category(v) is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber
            or UnicodeCategory.OtherNumber;
        foreach (var tail in new[] { "\r\n", "\n", "\u000B", "\u000C", "\r", "\u0085", "\u2028", "\u2029" })
            if (s.EndsWith(tail, StringComparison.Ordinal)) { s = s[..^tail.Length]; break; }
        var a = Chars.Scalars(s);
        if (a.Length is < 2 or > 32 || !Letter(a[0])) return false;
        for (var i = 1; i < a.Length; i++) if (!(Letter(a[i]) || Number(a[i]) || a[i] is '#' or '+' or '-' or '.')) return false;
        return true;
    }

    /// <summary>
    /// Two to six ASCII capitals, so replacement targets like "API" count as glossary hints.
    /// </summary>
    private static readonly Regex HintAcronym = new("^[A-Z]{2,6}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// No hints are given in edit mode or for GigaAM audio above the sample limit.
    /// </summary>
    public static List<string> Hints(TextSettings settings, IReadOnlyList<string> names,
        LocalSpeechRoute route, DictationMode mode, int samples, FormatSwitches? format = null,
        TermSwitches? termSwitches = null)
    {
        format ??= settings.Format;
        termSwitches ??= settings.Terms;
        if (mode == DictationMode.Edit
            || (route == LocalSpeechRoute.GigaAM && samples > GigaAMHintSamples)
           ) return [];

        // Short Whisper clips with GlossaryShort on use vocabulary words only, without names or
        // glossary.
        var shortGlossary = termSwitches.GlossaryShort && route == LocalSpeechRoute.Whisper
                            && samples < WhisperGlossaryMinSamples;
        // Glossary hints are hint-shaped replacement targets that mix upper and lower case or are
        // acronyms.
        var glossary = shortGlossary ? new List<string>() : settings.Replacements.Select(r => r.To)
            .Where(to => IsHintTarget(to) && (
            Chars.Of(to).Any(Chars.IsUpper) && Chars.Of(to).Any(Chars.IsLower) || HintAcronym.IsMatch(to))).ToList();
        var seen = new HashSet<string>();
        var hints = new List<string>();
        // Vocabulary comes first, so it takes the 20 slots before names and glossary do.
        foreach (var h in settings.Words.Concat(shortGlossary ? [] : names).Concat(glossary))
        {
            // Newlines become spaces; empty entries or entries over 48 UTF-8 bytes are skipped,
            // and with Backtrack on so are spoken commands.
            var clean = Chars.TrimSpaces(string.Join(" ", Chars.Split(h, Chars.IsNewline)));
            if (clean.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(clean) > PunctuationWindow) continue;
            if (format.Backtrack && FlowRules.IsSpokenCommand(clean)) continue;
            // Duplicates are found case-insensitively, and the first spelling is kept.
            if (!seen.Add(Chars.Lower(clean))) continue;
            hints.Add(clean);
            if (hints.Count == MaxHints) break;
        }
        return hints;
    }

    /// <summary>
    /// Returns the trimmed, lowercased phrase when it is a single whitespace-free word containing
    /// Cyrillic, and null otherwise.
    /// </summary>
    internal static string? CyrillicWord(string phrase)
    {
        var p = Chars.Lower(Chars.Trim(phrase));
        return p.Length > 0 && !Chars.Of(p).Any(Chars.IsWhitespace)
               && p.Any(c => c is >= '\u0400' and <= '\u04FF') ? p : null;
    }
}
