namespace Selnerex.Core.Text;

/// <summary>
/// How a dictation reads on the screen it is about to land on — chosen here, where the target is
/// known, not at transcription.
/// </summary>
public static class AppStyle
{
    /// <summary>
    /// A single-sentence utterance this short may lose its full stop in a chat: the word
    /// count is what separates a chat line from an instruction spoken at someone.
    /// </summary>
    public const int ChatMaxWords = 12;

    /// <summary>A full stop right after one of these is a mark inside a word, never a sentence's.</summary>
    private const string BeforeAFullStop = ")]}»”“\"'’`%";

    /// <summary>
    /// The dictation rewritten for the screen it is about to land on. <paramref name="text"/>
    /// arrives exactly as the cleanup left it; the caller chose <paramref name="category"/> from
    /// the frontmost app, not from the words. <paramref name="heard"/> is the raw recognition,
    /// only read to tell a dropped full stop from an abbreviation. Any other category
    /// returns <paramref name="text"/> unchanged — not an equal string, the same one.
    /// </summary>
    public static string Apply(string text, AppCategory category, string before = "",
        string after = "", bool followed = false,
        IReadOnlyList<string>? keeping = null, string heard = "")
    {
        return category switch
        {
            AppCategory.Chat => Chat(text, before, after, followed, heard),
            AppCategory.Code => Code(text, before, after, followed, keeping ?? [], heard),
            _ => text,
        };
    }

    /// <summary>
    /// Chat's: a short one-sentence message drops its final full stop. It keeps it when the caret
    /// line already holds a newline or a sentence end, when the message and its caret line run
    /// past <see cref="ChatMaxWords"/> words, when the caret sits inside an open quote or comment,
    /// or when the full stop belongs to an abbreviation.
    /// </summary>
    internal static string Chat(string text, string before, string after, bool followed, string heard)
    {
        if (!PeriodMayGo(text, after, followed)) return text;
        // This walks the whole of before, not just its caret line: any earlier newline or end mark
        // keeps the full stop.
        foreach (var u in before.EnumerateRunes())
            if (IsNewline(u.Value) || IsEnd(u.Value)) return text;
        if (!OneSentence(text) || !FewWords(before, text) || InsideOpenSpan(before) || !PeriodEndsASentence(text, heard))
            return text;
        // PeriodMayGo has proved the last char is a single '.', so cutting one UTF-16 unit drops
        // exactly it.
        return text[..^1];
    }

    /// <summary>
    /// Code's: a one-sentence utterance on a line that holds no prose yet, outside quotes and
    /// comments, drops a sentence's final full stop the way Chat's does; a word capitalised only
    /// because it opens the line goes down to the lowercase a command or a path expects.
    /// </summary>
    internal static string Code(string text, string before, string after, bool followed,
        IReadOnlyList<string> keeping, string heard)
    {
        // Unlike Chat, a quote left open in the dictation itself blocks every change.
        if (!OneSentence(text) || AfterProse(before) || InsideOpenSpan(before) || EndsInsideQuote(text)) return text;
        var result = text;
        if (PeriodMayGo(result, after, followed) && PeriodEndsASentence(result, heard))
            result = result[..^1];
        // Chars.First may be longer than one char, so the slice skips its whole length.
        if (Chars.First(result) is string first && Chars.IsUpper(first) && LowersFirstWordInCode(result, keeping))
            result = Chars.Lower(first) + result[first.Length..];
        return result;
    }

    /// <summary>
    /// Only '.' is ever dropped; the other marks only block or split sentences.
    /// </summary>
    internal static bool IsEnd(int u) => u is '.' or '!' or '?' or '…';

    /// <summary>
    /// '\n' through '\r' takes in line feed, vertical tab, form feed and carriage return.
    /// </summary>
    internal static bool IsNewline(int u) =>
        u is >= '\n' and <= '\r' or '\u0085' or 0x2028 or 0x2029;

    /// <summary>Horizontal whitespace: a tab and the space separators. A word is a maximal run of anything else.</summary>
    internal static bool IsSpace(int u) => u is '\t' or ' ' or 0xA0 or 0x1680
        or >= 0x2000 and <= 0x200A or 0x202F or 0x205F or 0x3000;

    /// <summary>
    /// What counts as a word. Latin letters, digits and Cyrillic are hand-rolled and the rest of
    /// ASCII is never a word; everything else goes through <see cref="Chars"/>.
    /// </summary>
    internal static bool IsWordScalar(int u) =>
        u is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or >= 0x0400 and <= 0x04FF
            || u > 0x7F && (Chars.IsAlphabetic(u) || Chars.IsNumeric(u));

    /// <summary>A quote mark of either convention, the straight apostrophe and the backtick included.</summary>
    internal static bool IsQuote(int u) => u is '"' or '\'' or '`' or '«' or '»' or '‘' or '’' or '“' or '”' or '„';

    /// <summary>A letter or a combining mark, by category — an apostrophe or a digit is none of these.</summary>
    private static bool IsLetterScalar(int u)
    {
        var category = Chars.Category(u);
        // The range runs from UppercaseLetter to EnclosingMark, so it holds the letter categories
        // and the three mark categories.
        return category is >= System.Globalization.UnicodeCategory.UppercaseLetter
            and <= System.Globalization.UnicodeCategory.EnclosingMark;
    }

    /// <summary>One sentence and no more: a full stop closes its last word, a space may not follow one.</summary>
    internal static bool OneSentence(string text)
    {
        // An empty dictation is never one sentence, so it is never changed.
        if (text.Length == 0) return false;
        bool closed = false;
        foreach (var run in text.EnumerateRunes())
        {
            int u = run.Value;
            if (IsNewline(u)) return false;
            // A space after any end mark means a second sentence, so "Hi. there" and a trailing
            // "Done. " both fail.
            if (closed && IsSpace(u)) return false;
            closed = IsEnd(u);
        }
        return true;
    }

    /// <summary>A short message: at most <see cref="ChatMaxWords"/> words across the dictation and its caret line.</summary>
    internal static bool FewWords(string before, string text)
    {
        int words = 0; // counted against the limit as they are met, so a long paste stops the scan at once
        foreach (string part in new[] { before, text })
        {
            bool inWord = false;
            foreach (var run in part.EnumerateRunes())
            {
                int u = run.Value;
                if (IsSpace(u) || IsNewline(u)) inWord = false;
                else if (!inWord && IsWordScalar(u))
                {
                    inWord = true;
                    if (++words > ChatMaxWords) return false;
                }
            }
        }
        // Both the scan and WordCount.Of must stay within the limit; twelve words pass, a
        // thirteenth fails.
        return WordCount.Of(before) + WordCount.Of(text) <= ChatMaxWords;
    }

    /// <summary>Whether a chat's final full stop has somewhere to go: a lone sentence full stop, with nothing denying it.</summary>
    internal static bool PeriodMayGo(string text, string after, bool followed)
    {
        // "followed" or an ellipsis "..." keeps the full stop.
        if (followed || !text.EndsWith('.') || text.EndsWith("..", StringComparison.Ordinal)) return false;
        var word = text[..^1];
        var last = Chars.Last(word);
        if (last is null) return false;
        // A closer may precede the stop only when the text holds a letter or digit: "(see above)."
        // may lose it, "?." and "!." never do.
        if (!Chars.IsLetter(last) && !Chars.IsNumber(last)
            && !(Chars.In(last, BeforeAFullStop) && Chars.Of(word).Any(Chars.IsLetterOrNumber)))
            return false;
        // Only the rest of the caret line counts, and a terminal's box border around the prompt is
        // treated like a blank.
        foreach (var character in Chars.Of(after))
        {
            if (Chars.IsNewline(character)) break;
            if (!Chars.IsWhitespace(character) && !IsBoxBorder(character)) return false;
        }
        return true;
    }

    /// <summary>A box-drawing character, which a terminal puts around the prompt line without leaving it.</summary>
    internal static bool IsBoxBorder(string c) =>
        c.Length == 1 && c[0] is >= '\u2500' and <= '\u257F';

    /// <summary>
    /// Whether the final full stop closes a sentence: the last word is no abbreviation, the text
    /// before it does not end inside a quote, and the <paramref name="heard"/> recognition did not
    /// keep that full stop as spoken.
    /// </summary>
    internal static bool PeriodEndsASentence(string text, string heard)
    {
        var characters = Chars.Of(text);
        int start = characters.Length - 1;
        while (start >= 0 && !Chars.IsWhitespace(characters[start])) start--;
        if (!TextJoin.EndsWithAbbreviation(Chars.Join(characters, start + 1, characters.Length))
            && !EndsInsideQuote(text[..^1]))
            return !HeardKeepsPeriod(heard);
        return false;
    }

    /// <summary>
    /// Whether the raw recognition kept its full stop on purpose: one standing apart after a space,
    /// or a spoken full-stop command in its last words.
    /// </summary>
    internal static bool HeardKeepsPeriod(string heard)
    {
        var scalars = Chars.Scalars(heard);
        int end = scalars.Length;
        while (end > 0 && (IsSpace(scalars[end - 1]) || IsNewline(scalars[end - 1]))) end--;
        if (end > 0 && scalars[end - 1] == '.')
        {
            int space = end - 1;
            // "done ." with the full stop standing apart after a space counts as a spoken full
            // stop and is kept.
            if (space > 0 && IsSpace(scalars[space - 1])) return true;
        }
        // The tail walked back from the end, two words at most.
        var words = new List<string>();
        while (words.Count < 2)
        {
            while (end > 0 && !IsWordScalar(scalars[end - 1])) end--;
            int start = end;
            while (start > 0 && IsWordScalar(scalars[start - 1])) start--;
            // No word left before the cursor: the text had fewer than two.
            if (start == end) break;
            words.Insert(0, Chars.Lower(Chars.FromScalars(scalars[start..end])));
            end = start;
        }
        // At most two words are gathered, so a period command of three or more words can never
        // match.
        return FlowRules.PeriodCommands.Any(c => words.Count >= c.Length && words.Skip(words.Count - c.Length).SequenceEqual(c));
    }

    /// <summary>Whether the utterance sits on a line that already holds words, a comment included.</summary>
    internal static bool AfterProse(string before)
    {
        var line = Chars.Scalars(TextJoin.CaretLine(before));
        int first = Array.FindIndex(line, u => !IsSpace(u));
        if (first < 0) return false; // nothing typed on the line yet: the utterance starts one
        int last = Array.FindLastIndex(line, u => !IsSpace(u));
        if (last >= 0 && IsEnd(line[last])) return true; // the line already ends a sentence
        bool Present(string m, int i)
        {
            int at = i;
            foreach (var run in m.EnumerateRunes())
            {
                if (at >= line.Length || line[at] != run.Value) return false;
                at++;
            }
            return true;
        }
        bool Closes(int i) => i == line.Length || IsSpace(line[i]);
        // A comment marker opening the line.
        if (new[] { "//", "/*", "*", "#", "--", "<!--", ";;" }.Any(m => Present(m, first))) return true;
        // A comment marker after a space further along the line; "#" and "--" only as words of their own.
        for (int i = first + 1; i < line.Length; i++)
            if (IsSpace(line[i - 1])
                && (Present("//", i) || (line[i] == '#' && Closes(i + 1)) || (Present("--", i) && Closes(i + 2))))
                return true;
        return false;
    }

    /// <summary>Whether the caret sits inside an open quote, a triple-quoted string or a block comment.</summary>
    internal static bool InsideOpenSpan(string before)
    {
        // This cheap pass only notes which markers appear, so the costlier scans run only when one
        // could match.
        bool quote = false, block = false, html = false;
        foreach (var run in before.EnumerateRunes())
        {
            if (IsQuote(run.Value)) quote = true;
            else if (run.Value == '*') block = true;
            else if (run.Value == '!') html = true;
        }
        if (quote)
        {
            // Only the caret line is checked, so a quote left open on an earlier line does not
            // count.
            if (EndsInsideQuote(TextJoin.CaretLine(before))) return true;
            // Between triple quotes the caret can sit on a line of its own.
            if (before.Split("\"\"\"").Length % 2 == 0) return true;
        }
        return (block && OpensBlock(before, "/*", "*/")) || (html && OpensBlock(before, "<!--", "-->"));
    }

    /// <summary>Whether <paramref name="open"/> begins a block comment that <paramref name="close"/> does not end.</summary>
    internal static bool OpensBlock(string before, string open, string close)
    {
        int upTo = before.Length;
        while (true)
        {
            int at = -1;
            for (int i = upTo - open.Length; i >= 0; i--)
                if (string.CompareOrdinal(before, i, open, 0, open.Length) == 0) { at = i; break; }
            if (at < 0) return false;
            if (at == 0 || Chars.IsWhitespace(Chars.Last(before[..at])!))
                return before.IndexOf(close, at + open.Length, StringComparison.Ordinal) < 0;
            upTo = at;
        }
    }

    /// <summary>
    /// Whether the text ends inside an open quote or backtick span. A quote mark between two
    /// letters is an apostrophe, not a quote; a straight single quote opens only at the start,
    /// after a space or after an opening bracket.
    /// </summary>
    internal static bool EndsInsideQuote(string text)
    {
        bool Letter(int? t) => t is int value && IsLetterScalar(value);
        bool any = false;
        foreach (var run in text.EnumerateRunes())
            if (IsQuote(run.Value)) { any = true; break; }
        if (!any) return false;
        var scalars = Chars.Scalars(text);
        bool code = false;
        var opened = new List<int>();
        for (int i = 0; i < scalars.Length; i++)
        {
            int u = scalars[i];
            // A backtick toggles a code span whose quote marks are ignored; a span still open at
            // the end counts as an open quote too.
            if (u == '`') { code = !code; continue; }
            if (code || !IsQuote(u)) continue;
            int? before = i > 0 ? scalars[i - 1] : null;
            // A mark with a letter on both sides, as in "don’t", is an apostrophe and never opens
            // or closes.
            bool apostrophe = Letter(before) && Letter(i + 1 < scalars.Length ? scalars[i + 1] : null);
            int top = opened.Count > 0 ? opened[^1] : -1;
            switch (u)
            {
                case '"':
                    if (top == '"') opened.RemoveAt(opened.Count - 1); else opened.Add('"');
                    break;
                case '«' or '‘' or '„':
                    opened.Add(u);
                    break;
                case '»':
                    // A closing » with no « on top is ignored rather than treated as an error.
                    if (top == '«') opened.RemoveAt(opened.Count - 1);
                    break;
                case '“':
                    // „ opens a low-high pair that “ closes, as in „so“; without one open, “
                    // starts the high-high pair that ” closes.
                    if (top == '„') opened.RemoveAt(opened.Count - 1); else opened.Add('“');
                    break;
                case '”' when top is '“' or '„':
                    opened.RemoveAt(opened.Count - 1);
                    break;
                case '’' when !apostrophe && top == '‘':
                    opened.RemoveAt(opened.Count - 1);
                    break;
                // A straight single quote closes one left open; it opens only at the start, after
                // a space or after an opening bracket, so "5'" opens nothing.
                case '\'' when !apostrophe:
                    if (top == '\'') opened.RemoveAt(opened.Count - 1);
                    else if (before is not int c || IsSpace(c) || c is '(' or '[' or '{')
                        opened.Add('\'');
                    break;
            }
        }
        return code || opened.Count > 0;
    }

    /// <summary>
    /// Whether the utterance's opening word starts a prompt: a command or a path, which means the
    /// capital is the start of the line and not of a sentence.
    /// </summary>
    internal static bool LowersFirstWordInCode(string text, IReadOnlyList<string> keeping)
    {
        if (TextJoin.LowersFirstWord(text, keeping)) return true;
        var word = LeadingWord(text);
        // A capital further in, as in "NPM", means the wearer typed it that way, and it stays.
        if (word.Length == 0 || Chars.Of(Chars.DropFirst(word, 1)).Any(Chars.IsUpper)
            || !CodeWords.Contains(Chars.Lower(word))) return false;
        // A human named Max or Rust turns a command word into a namesake: the exceptions keep the
        // capital the wearer typed on purpose.
        return !keeping.Any(k => LeadingWord(k) == word);
    }

    internal static string LeadingWord(string text)
    {
        var characters = Chars.Of(text);
        int i = 0;
        while (i < characters.Length && Chars.IsLetterOrNumber(characters[i])) i++;
        return Chars.Join(characters, 0, i);
    }

    /// <summary>
    /// The first words of a prompt, and the verbs a shell spells the way they are pronounced
    /// (add, build, fix).
    /// </summary>
    internal static readonly HashSet<string> CodeWords = new(
        ("git gh npm npx pnpm yarn bun brew cd ls pwd mkdir rmdir rm mv cp ln cat grep rg sed awk curl wget ssh scp rsync tar\n" +
            "unzip chmod chown sudo echo export touch kill killall ps top df du ping kubectl make cmake cargo rustup pip pip3\n" +
            "uv pytest xcodebuild xcrun vim nvim nano man clear exit diff tmux jq ffmpeg psql\n" +
            "add remove delete fix update refactor rename move run check create build test install uninstall show write read\n" +
            "change replace use call try start stop restart push pull commit merge rebase revert reset deploy print return\n" +
            "import implement explain describe review format lint debug list search compile generate convert split extract\n" +
            "clean close save load send fetch open find\n" +
            "добавь добавьте убери уберите удали удалите исправь исправьте поправь поправьте обнови обновите переименуй\n" +
            "переименуйте перенеси перенесите запусти запустите проверь проверьте создай создайте сделай сделайте собери\n" +
            "соберите установи установите открой откройте закрой закройте покажи покажите найди найдите напиши напишите\n" +
            "прочитай прочитайте замени замените используй используйте верни верните выведи выведите объясни объясните опиши\n" +
            "опишите посмотри посмотрите почини почините помоги помогите вынеси вынесите раздели разделите упрости упростите\n" +
            "отрефактори закоммить запушь задеплой").Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries));
}
