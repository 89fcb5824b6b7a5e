using System.Text;

namespace Selnerex.Core.Text;

/// <summary>
/// Spoken instruction → the edit it asks for. A frame is built around one fixed phrase that names the edit (<c>make it uppercase</c>,
/// <c>put in quotation marks</c>, <c>в скобки</c>, <c>как список</c>). Only the words around that phrase may vary: an optional verb, an
/// optional object and polite words. Anything else is content and is left alone.
/// </summary>
public static class EditGrammar
{
    /// <summary>What the instruction asks for.</summary>
    public enum Kind
    {
        Delete,
        Upper,
        Lower,
        Capitalize,
        Quotes,
        Brackets,
        Replace,
        List,
    }

    /// <summary>
    /// List and any value outside the enum both map to "list".
    /// </summary>
    public static string RawValue(this Kind kind) => kind switch
    {
        Kind.Delete => "delete",
        Kind.Upper => "upper",
        Kind.Lower => "lower",
        Kind.Capitalize => "capitalize",
        Kind.Quotes => "quotes",
        Kind.Brackets => "brackets",
        Kind.Replace => "replace",
        _ => "list",
    };

    /// <summary>
    /// Text replaces the whole selection, outer whitespace included.
    /// </summary>
    public sealed record Edit(Kind Kind, string Text);

    /// <summary>One lexical word of the instruction: its Key is the lowercased form with "ё" folded into "е"; Lo and Hi bound it in the text.</summary>
    internal readonly record struct Word(string Key, int Lo, int Hi);

    /// <summary>A frame is a handful of fixed words plus a verb and a reference, never prose; a longer utterance is content, left alone.</summary>
    public const int MaxWords = 32;
    /// <summary>The most words one comma-separated list item may hold.</summary>
    private const int ShortItemWords = 4;

    /// <summary>Polite words.</summary>
    private static readonly HashSet<string> Polite = new() { "пожалуйста", "плиз", "please", "pls", "plz" };

    /// <summary>Polite opening ("can you…").</summary>
    private static readonly string[][] Asks = Phrases("can you", "could you", "would you", "will you", "можешь", "можете", "ты можешь", "вы можете");

    /// <summary>Instruction-giving words that may open a frame.</summary>
    private static readonly HashSet<string> Verbs = new()
    {
        "сделай", "сделайте", "сделать", "напиши", "напишите", "написать", "пиши", "перепиши", "перепишите", "переписать",
        "оформи", "оформите", "оформить", "поставь", "поставьте", "поставить", "возьми", "возьмите", "взять", "заключи", "заключите",
        "оберни", "оберните", "добавь", "добавьте", "преобразуй", "переведи",
        "make", "put", "write", "turn", "set", "format", "convert", "change", "rewrite", "wrap", "enclose", "surround", "add", "transform",
    };

    /// <summary>What the instruction refers to: the selection.</summary>
    private static readonly string[][] Objects = Phrases(
        "это", "эту", "этот", "все", "его", "ее", "их",
        "текст", "выделенное", "выделение", "фрагмент", "этот текст", "этот фрагмент", "выделенный текст", "весь текст", "все это",
        "it", "this", "that", "all", "everything",
        "text", "selection", "the text", "this text", "the selection", "selected text", "the selected text", "all of it", "all of this", "this part");

    /// <summary>
    /// FrameKind returns the first kind in this order whose core fits, so the order decides any
    /// phrase listed under two kinds.
    /// </summary>
    private static readonly (Kind Kind, string[][] Phrases)[] Cores = BuildCores();

    /// <summary>Each edit's core phrases.</summary>
    private static (Kind, string[][])[] BuildCores()
    {
        // WithPrepositions adds the "in", "to", "into" and "with" forms, for example "caps", "in
        // caps", "to caps", "into caps" and "with caps".
        var upperCore = new[]
        {
            "uppercase", "upper case", "caps", "all caps",
            "capitals", "capital letters", "all capitals", "all capital letters",
        };

        var lowerCore = new[]
        {
            "lowercase", "lower case", "all lowercase", "all lower case",
            "small letters", "lowercase letters", "lower case letters",
        };

        return new (Kind, string[][])[]
        {
            (Kind.Delete, Phrases("удали", "удалить", "удалите", "убери", "убрать", "уберите", "сотри", "стереть", "сотрите",
                "delete", "remove", "erase", "get rid of")),
            (Kind.Upper, Phrases(new[] { "капсом", "капслоком", "заглавными", "заглавными буквами", "большими буквами",
                "прописными", "прописными буквами", "в верхний регистр", "в верхнем регистре", "верхним регистром" }
                .Concat(WithPrepositions(upperCore)).ToArray())),
            (Kind.Lower, Phrases(new[] { "строчными", "строчными буквами", "маленькими буквами", "маленькими", "в нижний регистр",
                "в нижнем регистре", "нижним регистром" }
                .Concat(WithPrepositions(lowerCore)).ToArray())),
            (Kind.Capitalize, Phrases("с большой буквы", "с большой", "с заглавной буквы", "с заглавной", "с прописной буквы", "с прописной",
                "capitalize", "capitalise", "capitalized", "capitalised", "capitalize the first letter", "capitalise the first letter",
                "with a capital letter", "with a capital", "with capital letter",
                "start with a capital letter", "start with a capital", "starting with a capital")),
            (Kind.Quotes, Phrases("в кавычки", "в кавычках", "кавычки", "закавычь", "закавычить", "закавычьте", "в кавычки елочки",
                "quotes", "quote", "in quotes", "into quotes", "with quotes", "quotation marks", "in quotation marks", "into quotation marks",
                "double quotes", "in double quotes")),
            (Kind.Brackets, Phrases("в скобки", "в скобках", "скобки", "в круглые скобки", "в круглых скобках", "круглые скобки",
                "brackets", "in brackets", "into brackets", "with brackets", "parentheses", "in parentheses", "into parentheses",
                "with parentheses", "parens", "in parens", "round brackets", "in round brackets")),
            (Kind.List, Phrases("списком", "в список", "в виде списка", "нумерованным списком", "пронумерованным списком",
                "в нумерованный список", "по пунктам", "списком по пунктам",
                "list", "a list", "as a list", "as list", "into a list", "to a list",
                "numbered list", "a numbered list", "as a numbered list", "into a numbered list", "to a numbered list")),
        };
    }

    /// <summary>Apply what was SAID to the selection, keeping the selection's outer whitespace: <c>null</c> means it is not an edit
    /// instruction, and the selection stays as it is. A frame is tried first; otherwise a renaming instruction.</summary>
    public static Edit? Apply(string instruction, string selection, bool multiline = true)
    {
        (string outerLeading, string body, string outerTrailing) = Parts(selection);
        // An empty or whitespace-only selection is never edited.
        if (body.Length == 0)
            return null;

        var said = Words(instruction);
        // Counted before polite words are dropped; an empty or longer utterance is never an edit.
        if (said.Count == 0 || said.Count > MaxWords)
            return null;

        if (FrameKind(said) is { } kind)
        {
            // Delete drops the outer whitespace too: the Text is empty, not the whitespace of the
            // selection.
            if (kind == Kind.Delete)
                return new Edit(Kind.Delete, "");
            string? bodyResult = kind switch
            {
                Kind.Upper => Chars.Upper(body),
                Kind.Lower => Chars.Lower(body),
                Kind.Capitalize => Capitalized(body),
                Kind.Quotes => (RussianLetters(body) ?? RussianLetters(instruction) ?? false) ? "«" + body + "»" : "“" + body + "”",
                Kind.Brackets => "(" + body + ")",
                Kind.List when multiline => Listed(body) is { } block ? block : null,
                _ => null,
            };
            return bodyResult is { } inserted ? new Edit(kind, outerLeading + inserted + outerTrailing) : null;
        }

        // A rename is tried only when no frame fits.
        return Replace(said, instruction, body) is { } replaced ? new Edit(Kind.Replace, outerLeading + replaced + outerTrailing) : null;
    }

    /// <summary>The text, trimmed, wrapped in the selection's own leading and trailing whitespace.</summary>
    public static string KeepingOuterSpace(string selection, string text)
    {
        (string leading, _, string trailing) = Parts(selection);
        // The text is trimmed first, so only the selection's own outer whitespace surrounds it.
        return leading + Chars.Trim(text) + trailing;
    }

    /// <summary>The words of the text: runs of letters and digits, joined across a single inner hyphen or apostrophe.</summary>
    internal static List<Word> Words(string s)
    {
        var words = new List<Word>();
        string[] chars = Chars.Of(s);
        // bounds maps an element index to a string offset and is read at chars.Length too, so it
        // must hold one entry more than chars.
        int[] bounds = Chars.Bounds(s);
        var i = 0;
        while (i < chars.Length)
        {
            if (!IsWordCharacter(chars[i]))
            {
                i++;
                continue;
            }
            var start = i;
            var end = i + 1;
            while (end < chars.Length)
            {
                if (IsWordCharacter(chars[end]))
                    end++;
                else if (Chars.In(chars[end], "-'’‑") && end + 1 < chars.Length && IsWordCharacter(chars[end + 1]))
                    end += 2;
                else
                    break;
            }
            // Lo and Hi are offsets into s, used later to slice the instruction.
            words.Add(new Word(Key(s[bounds[start]..bounds[end]]), bounds[start], bounds[end]));
            i = end;
        }
        return words;
    }

    private static bool IsWordCharacter(string c) => Chars.IsLetterOrNumber(c);

    /// <summary>The comparison form of a word: lowercased, "ё" as "е", typographic apostrophe and hyphen as plain ones.</summary>
    internal static string Key(string word)
    {
        var key = Chars.Lower(word);
        if (key.Contains('ё'))
            key = key.Replace("ё", "е");
        // Only the typographic apostrophe and the non-breaking hyphen are folded, matching the
        // joiners Words accepts.
        if (key.Contains('’') || key.Contains('‑'))
            key = key.Replace("’", "'").Replace("‑", "-");
        return key;
    }

    /// <summary>
    /// Phrases are keyed the same way as spoken words, so matching is plain key equality.
    /// </summary>
    private static string[][] Phrases(params string[] list) =>
        list.Select(p => Chars.Split(p, ' ').Select(Key).ToArray()).ToArray();

    private static bool StartsWith(IReadOnlyList<string> keys, string[] prefix)
    {
        if (keys.Count < prefix.Length)
            return false;
        for (var i = 0; i < prefix.Length; i++)
            if (keys[i] != prefix[i])
                return false;
        return true;
    }

    /// <summary>
    /// The keys must equal the phrase exactly, with nothing left over.
    /// </summary>
    private static bool Same(IReadOnlyList<string> keys, string[] phrase) => keys.Count == phrase.Length && StartsWith(keys, phrase);

    /// <summary>The instruction's keys without polite words and without a polite opening.</summary>
    private static List<string> Trimmed(List<Word> said)
    {
        // Polite words are removed wherever they stand, but only one polite opening is removed,
        // and only at the start.
        List<string> keys = said.Select(w => w.Key).Where(k => !Polite.Contains(k)).ToList();
        foreach (string[] ask in Asks)
            if (StartsWith(keys, ask))
            {
                keys.RemoveRange(0, ask.Length);
                break;
            }
        return keys;
    }

    // The grammar is matched on words: an optional instruction VERB + an optional object ("it", "this") + the CORE phrase that names the
    // edit + an optional trailing object ("around" allowed before it). Polite words and a polite opening are dropped first.

    /// <summary>The edit the instruction frames, or <c>null</c> when no core fits.</summary>
    internal static Kind? FrameKind(List<Word> said)
    {
        List<string> keys = Trimmed(said);
        if (keys.Count == 0)
            return null;

        foreach ((Kind kind, string[][] cores) in Cores)
            if (cores.Any(core => Framed(keys, core)))
                return kind;
        return null;
    }

    /// <summary>Optional verb + optional object + the core + nothing, an object, or "around" and an object.</summary>
    private static bool Framed(List<string> keys, string[] core)
    {
        // The verbless reading is tried first; the verb reading is tried only when the first key
        // is a listed verb.
        foreach (bool isVerb in new[] { false, true })
        {
            if (isVerb && (keys.Count == 0 || !Verbs.Contains(keys[0])))
                continue;
            List<string> afterVerb = keys.Skip(isVerb ? 1 : 0).ToList();
            // The empty object comes first, so the core may follow the verb directly.
            foreach (string[] it in new[] { Array.Empty<string>() }.Concat(Objects))
            {
                if (!StartsWith(afterVerb, it))
                    continue;
                List<string> afterIt = afterVerb.Skip(it.Length).ToList();
                if (!StartsWith(afterIt, core))
                    continue;
                List<string> after = afterIt.Skip(core.Length).ToList();
                // && binds tighter than ||. "put quotes around it" passes through the third test:
                // core "quotes", then "around", then the object "it".
                if (after.Count == 0 || Objects.Any(o => Same(after, o)) || after[0] == "around" && Objects.Any(o => Same(after.Skip(1).ToList(), o)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>The renaming edit ("заменить/поменять/изменить/исправить X на Y", "replace X with Y", "change X to Y"): every occurrence
    /// of X in the selection becomes Y, following the case of the occurrence. X may be introduced by "слово"/"the word".</summary>
    private static readonly Dictionary<string, HashSet<string>> ReplaceVerbs = new()
    {
        ["замени"] = new() { "на" }, ["заменить"] = new() { "на" }, ["замените"] = new() { "на" },
        ["поменяй"] = new() { "на" }, ["поменяйте"] = new() { "на" }, ["поменять"] = new() { "на" },
        ["измени"] = new() { "на" }, ["измените"] = new() { "на" },
        ["исправь"] = new() { "на" }, ["исправьте"] = new() { "на" }, ["исправить"] = new() { "на" },
        ["replace"] = new() { "with", "by" }, ["change"] = new() { "to", "into" },
    };

    private static readonly string[][] WordNames = Phrases("слово", "фразу", "word", "the word", "phrase", "the phrase");

    private static string? Replace(List<Word> said, string instruction, string selection)
    {
        // Polite words are dropped wherever they stand and one opening only at the start; Y is
        // still cut out of the instruction by its own words' Lo and Hi.
        var words = said.Where(w => !Polite.Contains(w.Key)).ToList();
        foreach (string[] p in Asks)
            if (StartsWith(words.Select(w => w.Key).ToList(), p))
            {
                words.RemoveRange(0, p.Length);
                break;
            }

        if (words.Count == 0 || !ReplaceVerbs.TryGetValue(words[0].Key, out HashSet<string>? epilogues))
            return null;

        var forms = new List<List<Word>> { words.Skip(1).ToList() };

        List<Word> said2 = Words(selection);
        foreach (List<Word> form in forms)
            for (int i = 0; i < form.Count; i++)
                if (epilogues.Contains(form[i].Key))
                {
                    var xs = form.Skip(i + 1).ToList();
                    if (xs.Count == 0)
                        continue;
                    var after = form.Select(w => w.Key).ToList().Take(i).ToList();
                    List<(int, int)> occurrences = Occurrences(after, said2);
                    if (occurrences.Count == 0)
                    {
                        // "the word"/"слово" is stripped only after X as said has no occurrence,
                        // and only when a word remains after it: "replace the word cat with dog"
                        // looks for "cat".
                        string[]? named = WordNames.FirstOrDefault(n => after.Count > n.Length && StartsWith(after, n));
                        if (named is not null)
                        {
                            after.RemoveRange(0, named.Length);
                            occurrences = Occurrences(after, said2);
                        }
                    }
                    // X must not be a bare reference to the selection such as "it" or "this", and
                    // it must occur at least once.
                    if (after.Count == 0 || Objects.Any(o => Same(after, o)) || occurrences.Count == 0)
                        continue;
                    // Y is cut from the instruction itself, so it keeps its own spelling, "ё" and
                    // any punctuation between its first and last word.
                    string y = instruction[xs[0].Lo..xs[^1].Hi];
                    var sb = new StringBuilder();
                    var copied = 0;
                    foreach ((int lo, int hi) in occurrences)
                    {
                        sb.Append(selection, copied, lo - copied);
                        sb.Append(Cased(y, selection[lo..hi]));
                        copied = hi;
                    }
                    sb.Append(selection, copied, selection.Length - copied);
                    return sb.ToString();
                }
        return null;
    }

    private static List<(int Lo, int Hi)> Occurrences(List<string> keys, List<Word> words)
    {
        var found = new List<(int Lo, int Hi)>();
        if (keys.Count == 0 || words.Count < keys.Count)
            return found;
        var i = 0;
        while (i + keys.Count <= words.Count)
        {
            var match = true;
            for (var k = 0; k < keys.Count; k++)
                if (words[i + k].Key != keys[k])
                {
                    match = false;
                    break;
                }

            if (match)
            {
                found.Add((words[i].Lo, words[i + keys.Count - 1].Hi));
                // Matches never overlap: with keys "a a" in "a a a" only the first pair is found.
                // Whole words only, so "cat" never matches "category".
                i += keys.Count;
            }
            else
                i++;
        }
        return found;
    }

    internal static string Cased(string y, string occurrence)
    {
        List<string> letters = Chars.Of(occurrence).Where(Chars.IsLetter).ToList();
        // All caps needs at least two letters, so a single capital letter counts as capitalised.
        // "NASA" gives Y in uppercase, "Cat" gives Y capitalised, and "cat" gives Y as it was
        // said.
        if (letters.Count >= 2 && letters.All(Chars.IsUpper))
            return Chars.Upper(y);
        if (letters.Count > 0 && Chars.IsUpper(letters[0]))
            return Capitalized(y);
        return y;
    }

    /// <summary>The text with its FIRST letter capitalised, every other letter untouched. The text comes back as it is when it has no
    /// letter or its first letter is not lowercase.</summary>
    internal static string Capitalized(string text)
    {
        var chars = Chars.Of(text);
        var first = Array.FindIndex(chars, Chars.IsLetter);
        // No letter, or a first letter that is already uppercase or caseless, leaves the text
        // unchanged.
        if (first < 0 || !Chars.IsLower(chars[first]))
            return text;
        return Chars.Join(chars, 0, first) + Chars.Upper(chars[first]) + Chars.Join(chars, first + 1, chars.Length);
    }

    /// <summary>Whether Cyrillic letters outnumber Latin ones; no letters of either → <c>null</c>.</summary>
    private static bool? RussianLetters(string text)
    {
        var russian = 0;
        var latin = 0;
        foreach (char c in text)
        {
            // Only the basic Cyrillic block and ASCII Latin letters are counted; every other
            // character is ignored.
            if (c is >= '\u0400' and <= '\u04FF')
                russian++;
            else if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                latin++;
        }
        return russian == 0 && latin == 0 ? null : russian > latin;
    }

    internal static (string Leading, string Body, string Trailing) Parts(string s)
    {
        var chars = Chars.Of(s);
        var first = Array.FindIndex(chars, c => !Chars.IsWhitespace(c));
        var last = Array.FindLastIndex(chars, c => !Chars.IsWhitespace(c));
        // An empty or all-whitespace string becomes the leading part, with an empty body.
        if (first < 0 || last < 0)
            return (s, "", "");
        return (Chars.Join(chars, 0, first), Chars.Join(chars, first, last + 1), Chars.Join(chars, last + 1, chars.Length));
    }

    /// <summary>The body as a numbered list: existing lines (markers stripped) → sentences → a colon intro plus comma/"and" items.
    /// <c>Null</c> when the body names fewer than two items. The intro stays a line of its own above the list.</summary>
    internal static string? Listed(string body)
    {
        string? intro = null;
        List<string> items;
        // Lines are tried first, then sentences, then a colon intro with comma items; only lines
        // holding a letter or digit count.
        var lines = Chars.Split(body, Chars.IsNewline).Where(l => Chars.Of(l).Any(Chars.IsLetterOrNumber)).ToList();
        List<string> sentences = lines.Count >= 2 ? new() : Sentences(body);
        if (lines.Count >= 2)
            items = lines.Select(Unmarked).ToList();
        else if (sentences.Count >= 2)
            items = sentences;
        else
        {
            var rest = body;
            if (IntroColon(body) is { } colon)
            {
                // "Купить: хлеб, молоко и сыр" becomes "Купить:" over "1. Хлеб", "2. Молоко" and
                // "3. Сыр".
                intro = body[..(colon + 1)];
                rest = body[(colon + 1)..];
            }
            items = CommaParts(rest);
        }

        List<string> words = items.Select(Item).Where(x => x is not null).Select(x => x!).ToList();
        // An item that Item rejects voids the whole list instead of being dropped. The list is
        // always joined with "\n".
        if (words.Count < 2 || words.Count != items.Count)
            return null;
        var lines2 = new List<string>();
        if (intro is not null)
            lines2.Add(Chars.TrimSpaces(intro));
        for (var i = 0; i < words.Count; i++)
            lines2.Add($"{i + 1}. {words[i]}");
        return string.Join("\n", lines2);
    }

    /// <summary>The position of an intro colon: the first colon of the body whose right side opens with whitespace and holds a word, and
    /// whose left side has no comma. "0:30", "http://" and a trailing "где:" are no intro.</summary>
    private static int? IntroColon(string body)
    {
        var i = 0;
        while (true)
        {
            var colon = body.IndexOf(':', i);
            if (colon < 0)
                return null;
            // Once a comma precedes a colon, no later colon can be an intro either.
            if (body[..colon].Contains(','))
                return null;
            var next = colon + 1;
            if (next < body.Length && Chars.IsWhitespace(Chars.First(body[next..])) && Chars.Of(body[next..]).Any(Chars.IsLetterOrNumber))
                return colon;
            i = next;
        }
    }

    /// <summary>A sentence that ends on an abbreviation ("напр.", "Dr.") or on a single-letter initial other than "я", the word standing
    /// at the start or after whitespace, an opening bracket or a quote.</summary>
    private static bool EndsWithAbbreviation(string sentence)
    {
        // An ellipsis "..." is never an abbreviation.
        if (!sentence.EndsWith('.') || sentence.EndsWith("..", StringComparison.Ordinal))
            return false;
        if (TextJoin.EndsWithAbbreviation(sentence))
            return true;
        string[] chars = Chars.Of(sentence[..^1]);
        var n = 0;
        while (n < chars.Length && Chars.IsLetter(chars[^(n + 1)]))
            n++;
        if (n == 0)
            return false;
        var start = chars.Length - n;
        if (start > 0)
        {
            string before = chars[start - 1];
            // The word must start the sentence or follow whitespace, a bracket or a quote;
            // otherwise it is part of a longer token.
            if (!Chars.IsWhitespace(before) && !Chars.In(before, "(«“\""))
                return false;
        }
        string word = Chars.Lower(Chars.Join(chars, start, chars.Length));
        if (Chars.Count(word) == 1)
            return word != "я"; // The bare initials; "я" is the personal pronoun.
        return Abbreviations.Contains(word);
    }

    private static readonly HashSet<string> Abbreviations = new()
    {
        "см", "рис", "им", "проф", "акад", "доц", "обл", "кв", "тел", "напр", "млн", "млрд", "ср", "гл", "св",
        "prof", "fig", "vol", "gen", "gov", "capt", "sgt", "lt", "col", "ave", "rd", "dept",
    };

    private static readonly HashSet<string> Prepositions = new()
    {
        "в", "во", "на", "с", "со", "без", "для", "из", "от", "до", "по", "под", "над", "при", "про", "о", "об", "обо", "к", "ко", "у", "за",
        "через", "между", "перед", "после", "вокруг", "около",
        "with", "of", "for", "in", "on", "at", "from", "to", "by", "without", "under", "over", "about", "into", "after", "before", "around",
    };

    /// <summary>A line without its own marker: a number of up to three digits followed by a dot or a paren and whitespace, or a
    /// dash/bullet followed by whitespace.</summary>
    private static string Unmarked(string line)
    {
        var chars = Chars.Of(line);
        var start = 0;
        while (start < chars.Length && Chars.IsWhitespace(chars[start]))
            start++;
        var p = start;
        // At most three digits form a marker, so "2024. " is kept as text.
        while (p < chars.Length && Chars.IsNumber(chars[p]) && p - start < 3)
            p++;
        if (p > start && p < chars.Length && Chars.In(chars[p], ".)") && p + 1 < chars.Length && Chars.IsWhitespace(chars[p + 1]))
            return Chars.Join(chars, p + 1, chars.Length);
        // A dash or bullet needs whitespace after it, so "-5" keeps its sign.
        if (start < chars.Length && Chars.In(chars[start], "-–•*") && start + 1 < chars.Length && Chars.IsWhitespace(chars[start + 1]))
            return Chars.Join(chars, Math.Min(start + 2, chars.Length), chars.Length);
        return Chars.Join(chars, start, chars.Length);
    }

    /// <summary>The sentences of the body: a sentence ends on a run of stops followed by whitespace and then a capital letter, a digit, an
    /// opening quote or a bracket, unless a single dot closes an abbreviation.</summary>
    private static List<string> Sentences(string body)
    {
        var result = new List<string>();
        string[] chars = Chars.Of(body);
        var start = 0;
        var i = 0;
        while (i < chars.Length)
        {
            if (!Chars.In(chars[i], ".!?…"))
            {
                i++;
                continue;
            }
            // A run of stops is ONE stop.
            int last = i;
            while (last + 1 < chars.Length && Chars.In(chars[last + 1], ".!?…"))
                last++;
            var next = last + 1;
            // A stop not followed by whitespace, as in "3.14", ends no sentence.
            if (next >= chars.Length || !Chars.IsWhitespace(chars[next]))
            {
                i = next;
                continue;
            }
            while (next < chars.Length && Chars.IsWhitespace(chars[next]))
                next++;
            // A single dot right after a known abbreviation ("напр.", "им.", "гл.", "Dr.") is not a stop.
            if (!(last == i && chars[i] == "." && EndsWithAbbreviation(Chars.Join(chars, start, last + 1))) && next < chars.Length && (Chars.IsUpper(chars[next]) || Chars.IsNumber(chars[next]) || Chars.In(chars[next], "«“\"(")))
            {
                result.Add(Chars.Join(chars, start, last + 1));
                start = next;
            }
            i = next;
        }
        if (start < chars.Length)
            result.Add(Chars.Join(chars, start, chars.Length));
        return result;
    }

    /// <summary>The comma items ("A, B и C" → A, B, C; "first, second and third" → first, second, third). A leading "и"/"and" comes off the
    /// last part; a single "и"/"and" inside it splits it in two only when every item then has at most four words and the split does not
    /// cut a prepositional phrase.</summary>
    private static List<string> CommaParts(string text)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        string[] chars = Chars.Of(text);
        for (var k = 0; k < chars.Length; k++)
        {
            string ch = chars[k];
            var nextIndex = k + 1;
            // A comma or semicolon splits only before whitespace or the end, so "1,5" stays whole.
            if (ch is "," or ";" && (nextIndex == chars.Length || Chars.IsWhitespace(chars[nextIndex])))
            {
                result.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(ch);
        }
        result.Add(current.ToString());
        result = result.Where(p => Chars.Of(p).Any(Chars.IsLetterOrNumber)).ToList();
        // With no comma-separated part there is nothing more to split, so "хлеб и молоко" alone
        // stays one item and Listed rejects it.
        if (result.Count < 2)
            return result;
        var lastText = result[^1];
        result.RemoveAt(result.Count - 1);
        List<string> words = Chars.SplitWhitespace(lastText);
        // "A, B, and C": the leading "and" comes off the last part.
        if (words.Count > 1 && Key(words[0]) is "и" or "and")
            lastText = string.Join(" ", words.Skip(1));
        List<string> parts = Chars.SplitWhitespace(lastText);
        var hits = parts.Select((w, k) => (w, k)).Where(p => Key(p.w) is "и" or "and").Select(p => p.k).ToList();
        // Exactly one "и"/"and", and neither as the first nor the last word.
        if (hits.Count == 1 && hits[0] > 0 && hits[0] < parts.Count - 1)
        {
            var head = string.Join(" ", parts.Take(hits[0]));
            var tail = string.Join(" ", parts.Skip(hits[0] + 1));
            // Split only when every item stays within ShortItemWords and the "и"/"and" does not
            // end a prepositional phrase. A head holding a preposition with a non-preposition
            // after "и" stays whole: "хлеб, чай с молоком и сахаром" gives "хлеб" and "чай с
            // молоком и сахаром".
            if (result.Concat([head, tail]).All(p => Chars.SplitWhitespace(p).Count <= ShortItemWords) &&
                !(parts.Take(hits[0]).Any(w => Prepositions.Contains(Key(w))) && !Prepositions.Contains(Key(parts[hits[0] + 1]))))
                return result.Concat([head, tail]).ToList();
        }
        return result.Concat([lastText]).ToList();
    }

    /// <summary>One list item from its raw text: trimmed, dangling punctuation stripped, the first letter CAPITALISED when it is a lowercase
    /// letter opening a plain lowercase word (letters, digits, and inner hyphens or apostrophes). <c>Null</c> when nothing is left.</summary>
    private static string? Item(string raw)
    {
        List<string> chars = Chars.Of(Chars.Trim(raw)).ToList();
        // Trailing separators and dashes come off before the item is checked for content.
        while (chars.Count > 0 && (Chars.In(chars[^1], ",;:–—-") || Chars.IsWhitespace(chars[^1])))
            chars.RemoveAt(chars.Count - 1);
        if (!chars.Any(Chars.IsLetterOrNumber))
            return null;
        var item = string.Concat(chars);
        var first = chars[0];
        // Only a plain lowercase first word is capitalised: "e-mail" becomes "E-mail", while
        // "iPhone" stays as it is.
        if (Chars.IsLetter(first) && Chars.IsLower(first))
        {
            var word = chars.TakeWhile(c => !Chars.IsWhitespace(c)).ToList();
            while (word.Count > 0 && !Chars.IsLetterOrNumber(word[^1]))
                word.RemoveAt(word.Count - 1);
            var key = string.Concat(word);
            if (IsPlainWord(word) && key == Chars.Lower(key))
                item = Chars.Upper(first) + item[first.Length..];
        }
        return item;
    }

    private static bool IsPlainWord(List<string> chars)
    {
        for (var k = 0; k < chars.Count; k++)
        {
            var c = chars[k];
            if (Chars.IsLetterOrNumber(c))
                continue;
            if (Chars.In(c, "-'’‑") && k > 0 && k + 1 < chars.Count && Chars.IsLetterOrNumber(chars[k - 1]) && Chars.IsLetterOrNumber(chars[k + 1]))
                continue;
            return false;
        }
        return true;
    }

    /// <summary>Each phrase, followed by the same phrases led by "in", "to", "into" and "with".</summary>
    internal static string[] WithPrepositions(string[] b) => b.Concat(b.SelectMany(x => new[] { "in " + x, "to " + x, "into " + x, "with " + x })).ToArray();
}
