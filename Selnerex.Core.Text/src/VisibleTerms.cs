/*
 * Gathers spelling evidence from the visible text around the cursor and uses it to suggest terms,
 * hints, code identifiers and file names, and to fix the casing of recognised words. Words, Hints
 * and the code helpers check Eligible first. They then tokenize the Before and After text with
 * TokenSlices and keep a term only when every visible occurrence has the same spelling. CodeScope
 * caches the file names for one context and collects the command kinds that CodeCommands reports.
 * MixedSpeechSpelling gives known product names their canonical casing through the same Recase and
 * Tokens helpers.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Selnerex.Core.Text;

/// <summary>Local evidence taken from visible accessibility context.</summary>
public static class VisibleTerms
{
    /// <summary>
    /// Caps how many identifiers and file names CodeHints returns in total; TitleFileHints is how
    /// many context file names it considers after the identifiers.
    /// </summary>
    public const int CodeHintLimit = 6;
    public const int TitleFileHints = 2;

    /// <summary>Returns the current personal words, then eligible visible terms.</summary>
    public static List<string> Words(IReadOnlyList<string> personal, DictationMode mode,
                                     IReadOnlyList<string> languages, bool sendContext,
                                     string draft, DictationContext context)
    {
        // As a set, duplicate language codes collapse, so ["ru", "en", "en"] still passes the
        // exactly-two check below.
        var languageSet = new HashSet<string>(languages);
        // Any failed precondition returns the personal list unchanged: context off, a mode other
        // than Clean, languages not exactly ru and en, ineligible context, a draft over 8192 UTF-8
        // bytes, or 200+ personal words.
        if (!sendContext || mode != DictationMode.Clean || languageSet.Count != 2 ||
            !languageSet.Contains("ru") || !languageSet.Contains("en") ||
            !Eligible(context) ||
            Encoding.UTF8.GetByteCount(draft) > 8192 || personal.Count >= 200)
            return personal.ToList();

        var spoken = Tokens(draft);
        // Visible terms are only added when the draft holds at least one token made wholly of
        // Cyrillic letters.
        if (!spoken.Any(t => Cyrillic.IsMatch(t))) return personal.ToList();

        var matches = Matches(spoken, Spellings(context), personal);
        // Budget of 4000 minus the summed lengths of the personal words. A term that does not fit
        // is skipped rather than ending the loop, so with 10 left a 12-byte term is passed over
        // but a later 8-byte one is still added.
        var remainingBytes = 4000 - personal.Sum(p => p.Length);
        var visible = personal.ToList();
        foreach (var term in matches)
        {
            var length = Encoding.UTF8.GetByteCount(term);
            if (length > remainingBytes) continue;
            visible.Add(term);
            remainingBytes -= length;
            // Stops at 200 words in total or after four terms have been added beyond the personal
            // list.
            if (visible.Count == 200 || visible.Count - personal.Count == 4) break;
        }
        return visible;
    }

    /// <summary>Deterministic chip candidates from supplied context.</summary>
    public static List<string> Hints(DictationContext context, int limit = 8, bool code = false)
    {
        if (!Eligible(context)) return new List<string>();
        var products = ProductHints(context, limit);
        // Code hints are appended only when requested and the app is in the Code category, and any
        // that equal a product hint ignoring case are dropped.
        if (!code || AppCategories.Of(context.BundleID) != AppCategory.Code) return products;

        var taken = new HashSet<string>(products.Select(Chars.Lower));
        return products.Concat(CodeHints(context).Where(h => !taken.Contains(Chars.Lower(h)))).ToList();
    }

    public static List<string> CodeHints(DictationContext context)
    {
        // A Before of exactly 600 characters loses its leading fragment up to the first
        // whitespace, and an After of exactly 200 loses its trailing fragment.
        var before = CodeCommands.Identifiers(
            TrimmedEdge(context.Before, context.Before.Length == 600, false), 64);
        var after = CodeCommands.Identifiers(
            TrimmedEdge(context.After, false, context.After.Length == 200), 64);
        var result = new List<string>();
        var seen = new HashSet<string>();
        // Alternates between identifiers nearest the cursor: Before is read from its end and After
        // from its start, so [a, b, c] and [x, y] give c, x, b, y, a.
        int i = before.Count - 1, j = 0;
        while (result.Count < CodeHintLimit && (i >= 0 || j < after.Count))
        {
            if (i >= 0) Add(before[i--]);
            if (j < after.Count) Add(after[j++]);
        }
        // Context file names come after the identifiers and obey the same limit and deduplication,
        // so none are added once six terms are held.
        foreach (var file in context.FileNames.Take(TitleFileHints)) Add(file);
        return result;

        void Add(string term)
        {
            // Deduplicates ignoring case and keeps the first spelling seen.
            if (result.Count >= CodeHintLimit || !seen.Add(Chars.Lower(term))) return;
            result.Add(term);
        }
    }

    /// <summary>Exact identity set: local identifiers, then title files.</summary>
    public static HashSet<string> CodeIdentifiers(DictationContext context) =>
        new(CodeCommands.Identifiers(TrimmedEdge(context.Before, context.Before.Length == 600, false) + " " +
                                     TrimmedEdge(context.After, false, context.After.Length == 200), 256)
            .Concat(context.FileNames));

    public static List<string> FileNames(DictationContext context)
    {
        var before = CodeCommands.FileNames(TrimmedEdge(context.Before, context.Before.Length == 600, false), 32);
        var after = CodeCommands.FileNames(TrimmedEdge(context.After, false, context.After.Length == 200), 32);
        var seen = new HashSet<string>();
        // Before is reversed so that names nearest the cursor come first. The Where keeps only the
        // first occurrence of each exact string, because the set uses its default case-sensitive
        // comparison.
        return Enumerable.Reverse(before).Concat(after).Concat(context.FileNames).Where(seen.Add).ToList();
    }

    /// <summary>
    /// cutFirst drops everything up to and including the first whitespace, and cutLast drops
    /// everything from the last whitespace on. With no whitespace, nothing is cut, so "ab cd ef"
    /// with both flags gives "cd".
    /// </summary>
    internal static string TrimmedEdge(string text, bool cutFirst = false, bool cutLast = false)
    {
        var chars = Chars.Of(text);
        int start = 0, end = chars.Length;
        if (cutFirst)
        {
            int i = Array.FindIndex(chars, Chars.IsWhitespace);
            if (i >= 0) start = i + 1;
        }
        if (cutLast)
            for (int i = end - 1; i >= start; i--)
                if (Chars.IsWhitespace(chars[i])) { end = i; break; }
        return Chars.Join(chars, start, end);
    }

    static List<string> ProductHints(DictationContext context, int limit)
    {
        var evidence = Spellings(context, context.VisibleNames);
        var tokens = Tokens(context.Before + context.After, context.Before.Length == 600,
                            context.After.Length == 200);
        var seen = new HashSet<string>();
        var hints = new List<string>();
        // Text tokens are tried before the first 12 visible names, and the loop stops once limit
        // hints are held.
        foreach (var token in tokens.Concat(context.VisibleNames.Take(12)))
        {
            if (hints.Count >= limit) break;
            var key = Chars.Lower(token);
            if (seen.Contains(key) || !evidence.TryGetValue(key, out var spellings) ||
                spellings.Count == 0) continue;
            var name = spellings[0];
            // A key with conflicting spellings, such as GitHub and Github, is skipped and left
            // unmarked, yet it fails again later because its evidence does not change.
            if (spellings.All(v => v == name) && IsName(name))
            {
                seen.Add(key);
                // A canonical spelling from MixedSpeechSpelling takes precedence over the visible
                // one.
                hints.Add(MixedSpeechSpelling.CanonicalNames.GetValueOrDefault(key) ?? name);
            }
        }
        return hints;
    }

    /// <summary>
    /// Requires an editable, non-secure field with no selection and at most 600 characters before
    /// and 200 after the cursor.
    /// </summary>
    internal static bool Eligible(DictationContext context) =>
        context.IsEditable && !context.IsSecure && context.Selection.Length == 0 &&
        context.Before.Length <= 600 && context.After.Length <= 200;

    internal static Dictionary<string, List<string>> Spellings(
        DictationContext context, IReadOnlyList<string>? localLabels = null)
    {
        var tokens = Tokens(context.Before + context.After, context.Before.Length == 600,
                            context.After.Length == 200);
        // Visible names still require Unicode-safe, three-letter Latin evidence.
        var labels = (localLabels ?? Array.Empty<string>())
            .Take(12).Where(l => Encoding.UTF8.GetByteCount(l) <= 32 && Latin3.IsMatch(l));
        var evidence = new Dictionary<string, List<string>>();
        // Maps each lower-cased token to every spelling seen, duplicates included and in order.
        // Callers treat spellings[0] as the candidate and require that all entries equal it.
        foreach (var token in tokens.Concat(labels))
        {
            var key = Chars.Lower(token);
            if (!evidence.TryGetValue(key, out var spellings))
                evidence[key] = spellings = new List<string>();
            spellings.Add(token);
        }
        return evidence;
    }

    internal static List<string> Matches(List<string> spoken,
                                         Dictionary<string, List<string>> evidence,
                                         IReadOnlyList<string> reserved)
    {
        // Every token of every reserved phrase, lower-cased, so a spoken word already covered by a
        // personal entry is not emitted again.
        var reservedTokens = new HashSet<string>(
            reserved.SelectMany(r => Tokens(r).Select(Chars.Lower)));
        var emitted = new HashSet<string>();
        var matches = new List<string>();
        foreach (var token in spoken)
        {
            // Only spoken tokens of 3 to 32 ASCII letters can match.
            if (!Latin3.IsMatch(token)) continue;
            var key = Chars.Lower(token);
            if (reservedTokens.Contains(key) || emitted.Contains(key) ||
                !evidence.TryGetValue(key, out var spellings) || spellings.Count == 0) continue;
            var name = spellings[0];
            if (!spellings.All(v => v == name) || !IsName(name)) continue;
            matches.Add(MixedSpeechSpelling.CanonicalNames.GetValueOrDefault(key) ?? name);
            emitted.Add(key);
        }
        return matches;
    }

    public static List<string> Tokens(string text, bool cutFirst = false, bool cutLast = false) =>
        TokenSlices(text, cutFirst, cutLast).Select(r => text[r.start..r.end]).ToList();

    public static string Recase(string text, IReadOnlyList<string> names)
    {
        if (names.Count == 0) return text;
        var spellings = new Dictionary<string, string>();
        // For names that differ only in case, the later name wins.
        foreach (var name in names) spellings[Chars.Lower(name)] = name;
        return Recase(text, w => spellings.GetValueOrDefault(Chars.Lower(w)));
    }

    public static string Recase(string text, Func<string, string?> spellingFor)
    {
        var result = new StringBuilder();
        int last = 0;
        foreach (var (start, end) in TokenSlices(text))
        {
            var word = text[start..end];
            var spelling = spellingFor(word);
            // Text is copied only for tokens whose spelling really changes.
            if (spelling is not null && word != spelling)
            {
                result.Append(text, last, start - last).Append(spelling);
                last = end;
            }
        }
        // last stays 0 only when nothing was replaced, because every token has nonzero length; in
        // that case the original string is returned as is.
        return last == 0 ? text : result.Append(text, last, text.Length - last).ToString();
    }

    static List<(int start, int end)> TokenSlices(string text, bool cutFirst = false,
                                                  bool cutLast = false)
    {
        // Any backtick in the text yields no tokens at all.
        if (text.Contains('`')) return new List<(int, int)>(); // Markdown is not symbol context.
        var scalars = Chars.Of(text);
        var bounds = Chars.Bounds(text);
        // Splits on whitespace over scalar positions; bounds converts those positions back into
        // string offsets.
        var all = new List<(int start, int end)>();
        int k = 0;
        while (k < scalars.Length)
        {
            if (Chars.IsWhitespace(scalars[k])) { k++; continue; }
            int end = k;
            while (end < scalars.Length && !Chars.IsWhitespace(scalars[end])) end++;
            all.Add((k, end)); k = end;
        }
        var matches = new List<(int start, int end)>();
        bool codespan = false;
        for (int index = 0; index < all.Count; index++)
        {
            var (start, end) = all[index];
            while (start < end && Chars.In(scalars[start], "([«“\"")) start++;
            while (end > start && Chars.In(scalars[end - 1], ")]»”\".,!?:;")) end--;
            var raw = text[bounds[start]..bounds[end]];
            bool wasCodespan = codespan;
            // The token after id, uuid, token or key is skipped, so in "token abc next" only
            // "token" and "next" remain. The flag is updated even for tokens that are skipped.
            codespan = Chars.Lower(raw) is "id" or "uuid" or "token" or "key";
            if (wasCodespan || cutFirst && index == 0 || cutLast && index == all.Count - 1) continue;
            int bytes = Encoding.UTF8.GetByteCount(raw);
            // A token stripped to nothing, such as "(", has 0 bytes and is dropped, as is any
            // token over 32 bytes.
            if (bytes is >= 1 and <= 32) matches.Add((bounds[start], bounds[end]));
        }
        return matches;
    }

    static readonly Regex Cyrillic = new("^[А-Яа-яЁё]+$", RegexOptions.CultureInvariant);
    static readonly Regex Latin3 = new("^[A-Za-z]{3,32}$", RegexOptions.CultureInvariant);
    static readonly Regex Hex = new("^[A-Fa-f]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs at least two capitalised parts, or one or two parts followed by 2 to 4 capitals.
    /// GitHub and OpenAI match, but Github and Figma do not.
    /// </summary>
    static readonly Regex NameShape = new("^(?:[A-Z][a-z]+){1,2}(?:[A-Z][a-z]+|[A-Z]{2,4})$",
                                          RegexOptions.CultureInvariant);
    static readonly HashSet<string> Known =
        new() { "API", "SDK", "JSON", "SQL", "README", "Figma", "Jira", "Kubernetes",
                "Selnerex", "Xcode", "iOS", "macOS" };

    /// <summary>
    /// Known terms pass directly. Otherwise the term must not end in "id" in any case, must not be
    /// all hex letters as BadCafe is, and must fit NameShape.
    /// </summary>
    static bool IsName(string term) =>
        Known.Contains(term) || (!Chars.Lower(term).EndsWith("id", StringComparison.Ordinal) &&
                                 !Hex.IsMatch(term) && NameShape.IsMatch(term));
}

public sealed class CodeScope
{
    readonly DictationContext context;
    readonly bool readsContext;
    List<string>? visible;
    readonly List<CodeCommands.Kind> applied = new();

    public CodeScope(DictationContext context, bool readsContext)
    {
        this.context = context;
        this.readsContext = readsContext;
    }

    /// <summary>
    /// A scope exists only for Clean mode in Code-category apps; otherwise null is returned.
    /// </summary>
    public static CodeScope? Make(DictationContext context, DictationMode mode, bool readsContext)
    {
        return mode != DictationMode.Clean ||
               AppCategories.Of(context.BundleID) != AppCategory.Code
            ? null : new CodeScope(context, readsContext);
    }

    public IReadOnlyList<string> Files
    {
        // Computed on first access and cached, even when empty. It stays empty if context reading
        // is off or the context is ineligible.
        get => visible ??= readsContext && VisibleTerms.Eligible(context)
            ? VisibleTerms.FileNames(context) : new List<string>();
    }

    public IReadOnlyList<CodeCommands.Kind> Applied => applied;

    public string Apply(string text)
    {
        // Files is passed as a callback, so the file names are only computed if it is invoked.
        var result = CodeCommands.Apply(text, () => Files);
        // Applied kinds accumulate across every Apply call on this scope.
        applied.AddRange(result.Applied);
        return result.Text;
    }

    public string? LogText
    {
        get
        {
            // Lists "raw count" pairs in the enum's declared order, skipping kinds with a zero
            // count; null when nothing was applied.
            var parts = Enum.GetValues<CodeCommands.Kind>().Select(k =>
                (kind: k, count: applied.Count(a => a == k))).Where(p => p.count > 0)
                .Select(p => $"{CodeCommands.RawValue(p.kind)} {p.count}").ToList();
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }
    }
}

/// <summary>English casing for already-decided Latin spans in Auto.</summary>
public static class MixedSpeechSpelling
{
    static readonly string[] Canonical =
    {
        "pull request", "Selnerex", "README", "API", "GitHub", "OpenAI", "iOS", "macOS",
        "Slack", "deploy", "Figma", "Kubernetes", "Docker", "Jira", "Notion", "Linear",
    };

    /// <summary>
    /// Entries with no uppercase letter, such as "pull request" and "deploy", are excluded; keys
    /// are the lower-cased forms.
    /// </summary>
    public static readonly Dictionary<string, string> CanonicalNames =
        Canonical.Where(c => c.Any(char.IsUpper)).Concat(new[] { "Xcode", "SDK", "JSON", "SQL" })
            .ToDictionary(Chars.Lower, c => c);

    public static string CanonicalCase(string text, TextSettings settings)
    {
        // Returns early unless some token is a canonical name.
        if (!VisibleTerms.Tokens(text).Any(h => CanonicalNames.ContainsKey(Chars.Lower(h)))) return text;
        var personal = settings.Words.GroupBy(Chars.Lower)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Tokens of multi-word personal entries and of replacement sources are never recased here.
        var reserved = new HashSet<string>(
            settings.Words.Where(w => WordTokens(w).Count > 1)
                .Concat(settings.Replacements.Select(r => r.From))
                .SelectMany(WordTokens));
        var ambiguous = new HashSet<string> { "slack", "linear", "notion", "docker" };
        return VisibleTerms.Recase(text, word =>
        {
            var key = Chars.Lower(word);
            if (!CanonicalNames.TryGetValue(key, out var canonical) || reserved.Contains(key)) return null;
            // A personal word with exactly one distinct spelling wins, even over the canonical
            // form. Several spellings leave the word unchanged.
            if (personal.TryGetValue(key, out var values)) return new HashSet<string>(values).Count == 1 ? values[0] : null;
            bool mixed = Chars.Of(word).Any(Chars.IsLower) &&
                         Chars.Of(Chars.DropFirst(word, 1)).Any(Chars.IsUpper);
            // Common words like "docker" are recased only when already mixed case, meaning they
            // hold a lowercase letter and an uppercase letter after the first character.
            return ambiguous.Contains(key) && !mixed ? null : canonical;
        });
    }

    /// <summary>
    /// Splits the lower-cased text on every character that is not a letter, digit or underscore.
    /// </summary>
    static List<string> WordTokens(string text) =>
        Chars.Split(Chars.Lower(text), c => !Chars.IsLetter(c) && !Chars.IsNumber(c) && c != "_");
}
