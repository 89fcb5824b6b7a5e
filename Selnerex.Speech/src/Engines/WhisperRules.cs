using Whisper.net;

namespace Selnerex.Speech.Engines;

/// <summary>
/// The whisper.net rules, as pure functions. WhisperRecognizer binds them to
/// the native library; the tests run them directly.
/// </summary>
internal static class WhisperRules
{
    /// <summary>
    /// Every count in this class is in samples at this rate, so 2 * SampleRate is two seconds, or
    /// 32000 samples.
    /// </summary>
    public const int SampleRate = 16000;

    /// <summary>
    /// A clip shorter than two seconds gets no glossary prompt; the prompt
    /// holds at most 20 terms, 220 UTF-8 bytes and 64 tokens.
    /// </summary>
    public const int GlossaryMinSamples = 2 * SampleRate;
    public const int GlossaryMaxTerms = 20;
    public const int GlossaryMaxBytes = 220;
    public const int GlossaryMaxTokens = 64;

    /// <summary>
    /// A single term's caps: 48 UTF-8 bytes and three words.
    /// </summary>
    public const int TermMaxBytes = 48;
    public const int TermMaxWords = 3;

    /// <summary>
    /// Fold only folds ASCII, so "glossary" also matches "Glossary" and "GLOSSARY", but each
    /// Cyrillic casing has to be listed on its own.
    /// </summary>
    private static readonly string[] PromptNames = ["glossary", "Глоссарий", "глоссарий", "ГЛОССАРИЙ"];

    /// <summary>
    /// The sentence seeded as a decode prompt: the glossary is one sentence,
    /// its terms separated by ", " and closed by a period.
    /// </summary>
    public const string GlossaryPrefix = "Glossary: ";

    /// <summary>
    /// The greedy cap: 32 + 16·count/sec, with headroom over dictation's
    /// 100-150 tokens per minute.
    /// </summary>
    public const int TokensPerSecond = 16;
    public const int MinTokenCap = 32;

    /// <summary>
    /// Last-step consecutive repeats while a prompt is live — "я" x 6 from a
    /// live glossary prompt was a measured failure — and the gram range the
    /// plain detector also covers, where a dictated "я" stays under budget.
    /// </summary>
    public const int LoopRepeats = 6;
    /// <summary>
    /// At six repeats, a 16-token period needs the last 96 tokens before the prompted check can
    /// fire.
    /// </summary>
    public const int LoopGramTokens = 16;

    /// <summary>
    /// The plain decode's loop bound: at most twelve repeats, and about 48
    /// tokens' worth of them.
    /// </summary>
    public const int PlainLoopRepeats = 12;
    /// <summary>
    /// Worked through PlainLoopRepeatsFor: period 1 needs 12 repeats and period 5 needs ceil(48/5)
    /// = 10. Period 16 works out to 3, which is raised to the floor of 4.
    /// </summary>
    public const int PlainLoopTokens = 48;

    /// <summary>
    /// The repeats needed scale with the period: about PlainLoopTokens tokens'
    /// worth, never fewer than 4 and never more than PlainLoopRepeats.
    /// </summary>
    public static int PlainLoopRepeatsFor(int n) =>
        Math.Min(PlainLoopRepeats, Math.Max(PlainLoopMinRepeats, (PlainLoopTokens + n - 1) / Math.Max(n, 1)));
    public const int PlainLoopMinRepeats = 4;
    /// <summary>
    /// At period 32 that floor of 4 means 128 tokens before the plain check can fire.
    /// </summary>
    public const int PlainLoopGramTokens = 32;

    /// <summary>
    /// 600 ms: a loop still dies inside allowance plus deadline.
    /// </summary>
    public const int GuardDeadlineMs = 600;

    /// <summary>
    /// The encoder window a clip decodes with: 50 frames per second of audio,
    /// a 128-frame margin, rounded up to 256-frame steps.
    /// </summary>
    public const int AudioCtxFramesPerSecond = 50;
    public const int AudioCtxMarginFrames = 128;
    public const int AudioCtxStepFrames = 256;

    /// <summary>
    /// The shrink floors at 512: KV grows linearly with audio_ctx.
    /// </summary>
    public const int AudioCtxMinFrames = 512;

    /// <summary>
    /// The no-speech guard, after the Python decoder's own rule: a segment is
    /// dropped only when its no-speech share is past the share threshold AND
    /// its tokens stayed below the logprob threshold. whisper.cpp's published
    /// defaults (0.6/-1.0) drop real dictation here.
    /// </summary>
    public const float NoSpeechShare = 0.9f;
    /// <summary>
    /// Both thresholds must be crossed, so a segment with a high no-speech share but confident
    /// tokens is kept.
    /// </summary>
    public const double NoSpeechLogprob = -0.4;

    /// <summary>
    /// Two seconds of audio.
    /// </summary>
    public const int NoSpeechMinSamples = 2 * SampleRate;

    /// <summary>
    /// The v3 architectural audio window, and libwhisper's refusal ceiling.
    /// </summary>
    public const int WindowSamples = 30 * SampleRate;

    /// <summary>
    /// A request's languages for one model, in arrival order, deduplicated:
    /// two or three lowercase ASCII letters that known accepts.
    /// </summary>
    public static List<string> Languages(IEnumerable<string> codes, Func<string, bool> known)
    {
        var chosen = new List<string>();
        foreach (var code in codes)
        {
            // The code is trimmed and lowered with the invariant culture before any check, so " EN
            // " and "en" are the same code.
            var trimmed = code.Trim().ToLowerInvariant();
            // The cheap checks and the duplicate check run first, so known sees each valid code at
            // most once.
            if (trimmed.Length is < 2 or > 3
                || !trimmed.All(c => 'a' <= c && c <= 'z')
                || chosen.Contains(trimmed)
                || !known(trimmed)) continue;
            chosen.Add(trimmed);
        }
        return chosen;
    }

    /// <summary>
    /// This adds the prefix bytes, the term bytes, two bytes per ", " and one for the period. Two
    /// terms of 5 and 7 bytes give 10 + 12 + 2 + 1 = 25. The period is counted even when
    /// GlossaryPrompt leaves it out, so the total never undercounts.
    /// </summary>
    static int GlossaryBytes(int termBytes, int terms) =>
        System.Text.Encoding.UTF8.GetByteCount(GlossaryPrefix) + termBytes + 2 * (terms - 1) + 1;

    /// <summary>
    /// The glossary entries that fit by themselves, in order: the given hints
    /// split into trimmed, deduplicated, complete entries, taken until the
    /// prompt reaches the caps.
    /// </summary>
    public static List<string> GlossaryTerms(IEnumerable<string> hints)
    {
        var terms = new List<string>();
        var termBytes = 0;
        // One hint may carry several entries, one per line; a '\r' left by CRLF is trimmed below.
        foreach (var fragment in hints.SelectMany(h => h.Split('\n')))
        {
            if (terms.Count >= GlossaryMaxTerms) break;
            var term = fragment.Trim([' ', '\t', '\r', '\n']);
            var bytes = System.Text.Encoding.UTF8.GetByteCount(term);
            // An overlong entry is skipped, not truncated, and later entries still get their turn.
            if (term.Length == 0 || bytes > TermMaxBytes) continue;
            // The vocabulary's character rule: no control characters, no DEL,
            // no comma, and at most three words.
            bool simple = true;
            var words = 1;
            for (var i = 0; i < term.Length; i++)
            {
                char c = term[i];
                simple &= c is >= ' ' and not (char)127 and not ',';
                // Tabs and other controls already fail the character rule, so only spaces separate
                // words, and a run of spaces counts once: "New  York" is two words.
                if (c == ' ' && i > 0 && term[i - 1] != ' ') words++;
            }
            simple &= words <= TermMaxWords;
            // Duplicates are found with ASCII-only case folding. An entry that would push the
            // prompt past GlossaryMaxBytes is skipped rather than ending the loop, so a shorter
            // one after it may still fit.
            if (!simple || terms.Any(known => AsciiEqualsIgnoreCase(known, term))
                || GlossaryBytes(termBytes + bytes, terms.Count + 1) > GlossaryMaxBytes) continue;
            termBytes += bytes;
            terms.Add(term);
        }
        return terms;
    }

    /// <summary>
    /// GlossaryPrefix plus the terms joined by ", ", ending in "." unless the
    /// last term already ends a sentence.
    /// </summary>
    public static string GlossaryPrompt(IReadOnlyList<string> terms)
    {
        if (terms.Count == 0) return "";
        var prompt = GlossaryPrefix + string.Join(", ", terms);
        // terms is non-empty and the prefix is not empty, so prompt[^1] always exists.
        return prompt[^1] is '.' or '!' or '?' ? prompt : prompt + ".";
    }

    /// <summary>
    /// No glossary below GlossaryMinSamples: terms from an unheard moment
    /// would prime the recognizer on silence. Otherwise the longest prefix of
    /// whole terms whose prompt fits GlossaryMaxTokens, counted by tokens or,
    /// without it, by half the UTF-8 bytes.
    /// </summary>
    public static (List<string> Hints, string Prompt) Glossary(int count, IEnumerable<string> hints,
        Func<string, int>? tokens)
    {
        if (count < GlossaryMinSamples) return ([], "");
        var terms = GlossaryTerms(hints);
        while (terms.Count > 0)
        {
            var prompt = GlossaryPrompt(terms);
            // The fallback rounds half the bytes up, so a 101-byte prompt counts as 51 tokens. A
            // tokenizer that reports 0 is treated as not fitting.
            var used = tokens?.Invoke(prompt) ?? ((System.Text.Encoding.UTF8.GetByteCount(prompt) + 1) / 2);
            if (used > 0 && used <= GlossaryMaxTokens) return (terms, prompt);
            // Terms drop from the end, so earlier hints win.
            terms.RemoveAt(terms.Count - 1);
        }
        return ([], "");
    }

    /// <summary>
    /// The encoder window a clip may decode with (0 keeps the architectural
    /// one), rounded to 256 frames (AudioCtxMarginFrames of attention margin,
    /// least 512).
    /// </summary>
    public static int AudioCtxFrames(int count)
    {
        // A zero or negative count, or a clip past the 30-second window, keeps the architectural
        // window.
        if (count <= 0 || count > WindowSamples) return 0;
        var step = AudioCtxStepFrames;
        // For example, 1 s gives 50 + 128 = 178 frames, rounded up to 256 and then raised to 512.
        // 20 s gives 1000 + 128 = 1128, rounded up to 1280.
        var frames = (count * AudioCtxFramesPerSecond + SampleRate - 1) / SampleRate
            + AudioCtxMarginFrames;
        long rounded = (frames + step - 1) / step * step;
        if (rounded < AudioCtxMinFrames) rounded = AudioCtxMinFrames;
        // 1500 frames is the full 30-second window, and a window that rounds to it or past it
        // gains nothing. For example, 24 s gives 1328, which rounds to 1536, so the result is 0.
        return rounded >= 1500 ? 0 : (int)rounded;
    }

    /// <summary>
    /// The greedy decode's token cap: MinTokenCap plus TokensPerSecond for
    /// every whole second of audio.
    /// </summary>
    public static int TokenCap(int count) => MinTokenCap + count / SampleRate * TokensPerSecond;

    /// <param name="prompted">the take decoded with a prompt.</param>
    public static bool RepeatsAtEnd(ReadOnlySpan<int> tokens, bool prompted)
    {
        // Periods are tried shortest first, and the first match wins.
        var limit = prompted ? LoopGramTokens : PlainLoopGramTokens;
        for (var n = 1; n <= limit; n++)
        {
            // The repeat count shrinks with the period.
            var repeats = prompted ? LoopRepeats : PlainLoopRepeatsFor(n);
            // A take shorter than period × repeats cannot loop at this period, but a longer period
            // may still be tried.
            if (n * repeats > tokens.Length) continue;
            var repeated = true;
            // Each token in the final n·(repeats−1) must equal the token n places earlier, which
            // makes the last n·repeats tokens identical blocks. For n = 2 and repeats = 6, the
            // last 10 tokens are compared with those two places back, covering 12 tokens.
            for (var i = tokens.Length - n * (repeats - 1); i < tokens.Length && repeated; i++)
                repeated = tokens[i] == tokens[i - n];
            if (repeated) return true;
        }
        return false;
    }

    /// <summary>
    /// A negative share means whisper reported none; such a segment is never
    /// taken for silence.
    /// </summary>
    public static bool HeardNothing(float share, double logprob) =>
        share >= 0 && share >= NoSpeechShare && logprob < NoSpeechLogprob;

    /// <summary>
    /// GuardFor picks Required over Bounded, and only looks for a loop when the clip was not cut
    /// and does not echo the glossary.
    /// </summary>
    public enum Guard { Keep, Bounded, Required }

    /// <summary>
    /// Required when the clip was cut or echoes the glossary, Bounded when it
    /// loops, Keep otherwise.
    /// </summary>
    public static Guard GuardFor(string text, bool cut, IReadOnlyList<string> terms) =>
        cut || EchoesGlossary(text, terms) ? Guard.Required :
        Loops(text) ? Guard.Bounded : Guard.Keep;

    /// <summary>
    /// Word counts every non-ASCII character as a letter, so non-ASCII punctuation only bounds a
    /// term when it is listed here.
    /// </summary>
    static readonly string[] Marks = ["–", "—", "…", "«", "»", "“", "”", "„"];

    static bool AsciiAlnum(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    public static bool OnlyPromptWords(string text, IReadOnlyList<string> terms)
    {
        var (cursor, seen, names) = PromptRun(text, 0, terms);
        // The whole text must be consumed, and a single term on its own is not an echo; it takes
        // two terms or a prompt name. An empty text returns false.
        return cursor == text.Length && (seen >= 2 || names >= 1);
    }

    static char Fold(char c) => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c;

    static bool AsciiEqualsIgnoreCase(string a, string b)
    {
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (Fold(a[i]) != Fold(b[i])) return false;
        return true;
    }

    /// <summary>
    /// A prompt the model returns in its own words — "Глоссарий: OpenAI,
    /// Yandex Music, биточки" — carries separators in the output: any ASCII
    /// character that is no letter or digit, or one of the typographic marks.
    /// </summary>
    static int SeparatorAt(string text, int pos)
    {
        if (pos >= text.Length) return 0;
        char c = text[pos];
        // Every ASCII character that is not a letter or digit separates, space and controls
        // included. A non-ASCII character separates only as one of Marks.
        if (c < 0x80) return AsciiAlnum(c) ? 0 : 1;
        foreach (var mark in Marks)
            if (string.CompareOrdinal(text, pos, mark, 0, mark.Length) == 0) return mark.Length;
        return 0;
    }

    /// <summary>Whether a mark ends just before pos, which bounds a term as a
    /// non-word would: "«OpenAI»" and "— OpenAI —".</summary>
    static bool MarkBefore(string text, int pos)
    {
        foreach (var mark in Marks)
            if (pos >= mark.Length
                && string.CompareOrdinal(text, pos - mark.Length, mark, 0, mark.Length) == 0) return true;
        return false;
    }

    static bool Word(char c) => AsciiAlnum(c) || c >= 0x80;

    static bool TermAt(string text, int pos, string term)
    {
        if (term.Length == 0 || pos + term.Length > text.Length) return false;
        for (var i = 0; i < term.Length; i++)
            if (Fold(text[pos + i]) != Fold(term[i])) return false;
        // A boundary survives when the term's own end is no word — and a
        // trailing punctuation a term ends with supplies its own.
        var okBefore = pos == 0 || !Word(text[pos - 1]) || !Word(term[0]) || MarkBefore(text, pos);
        var end = pos + term.Length;
        var okAfter = end == text.Length || !Word(text[end]) || !Word(term[^1]) || SeparatorAt(text, end) > 0;
        return okBefore && okAfter;
    }

    static int PromptNameAt(string text, int pos)
    {
        foreach (var name in PromptNames)
            if (TermAt(text, pos, name)) return name.Length;
        return 0;
    }

    static int TermLengthAt(string text, int pos, IReadOnlyList<string> terms)
    {
        int best = 0;
        foreach (var t in terms)
            if (t.Length > best && TermAt(text, pos, t)) best = t.Length;
        return best;
    }

    static int PastSeparators(string text, int cursor, IReadOnlyList<string> terms)
    {
        // Skipping stops at a separator that begins a term, so ".NET" is counted as a term rather
        // than skipped as punctuation.
        for (int n; cursor < text.Length && (n = SeparatorAt(text, cursor)) > 0
                && TermLengthAt(text, cursor, terms) == 0; cursor += n) { }
        return cursor;
    }

    /// <summary>See SeparatorAt. Counts terms and prompt names until anything
    /// else, and returns the cursor where the run stops.</summary>
    static (int Cursor, int Seen, int Names) PromptRun(
        string text, int cursor, IReadOnlyList<string> terms)
    {
        var seen = 0;
        var names = 0;
        cursor = PastSeparators(text, cursor, terms);
        while (cursor < text.Length)
        {
            // Terms are tried before prompt names.
            int n = TermLengthAt(text, cursor, terms);
            if (n > 0) seen++;
            else if ((n = PromptNameAt(text, cursor)) > 0) names++;
            else break;
            cursor = PastSeparators(text, cursor + n, terms);
        }
        return (cursor, seen, names);
    }

    /// <summary>Returns the cursor past a prompt head, or 0 — the head is the
    /// name, optional spaces, and the colon: "Глоссарий" alone is a Russian
    /// noun that may end a sentence.</summary>
    static int PromptHeadEnd(string text, int pos)
    {
        var word = PromptNameAt(text, pos);
        if (word == 0) return 0;
        var cursor = pos + word;
        while (cursor < text.Length && text[cursor] == ' ') cursor++;
        // Only spaces may stand between the name and the colon, and without the colon there is no
        // head.
        return cursor < text.Length && text[cursor] == ':' ? cursor + 1 : 0;
    }

    /// <summary>
    /// Whether the text carries a prompt head anywhere, or is made of prompt
    /// words only.
    /// </summary>
    public static bool EchoesGlossary(string text, IReadOnlyList<string> terms)
    {
        // With no terms no glossary was sent, so even a "Glossary:" in the text is kept.
        if (terms.Count == 0 || text.Length == 0) return false;
        for (var cursor = 0; cursor < text.Length; cursor++)
            if (PromptHeadEnd(text, cursor) > 0) return true;
        return OnlyPromptWords(text, terms);
    }

    /// <summary>
    /// The text with every prompt reprint removed: each prompt head together
    /// with the terms and prompt names that follow it. A text of prompt words
    /// only becomes empty.
    /// </summary>
    public static string WithoutEcho(string text, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0) return text;
        if (OnlyPromptWords(text, terms)) return "";
        var sb = new System.Text.StringBuilder();
        var cursor = 0;  // the bytes that survive so far end at cursor
        var echo = 0;    // the stretch not written yet starts here
        while (cursor < text.Length)
        {
            int head = PromptHeadEnd(text, cursor);
            if (head == 0) { cursor++; continue; }
            // This writes out the kept text that comes before this head.
            sb.Append(text, echo, cursor - echo);
            // PromptRun never returns less than head, so the cursor always moves forward.
            cursor = echo = PromptRun(text, head, terms).Cursor;
        }
        sb.Append(text, echo, text.Length - echo);
        // The trim removes whitespace left at either edge where a reprint was cut out.
        return sb.ToString().Trim([' ', '\t', '\r', '\n']);
    }

    /// <summary>
    /// Whether a phrase of one to eight words repeats four or more times in a
    /// row.
    /// Words fold ASCII case: "Thank" and "thank" are the same word, and
    /// exact comparison let capitalized variants evade the detector.
    /// </summary>
    public static bool Loops(string text)
    {
        // «Hi,» and «Hi» are the same word to the detector, exactly as folded
        // case already is: punctuation is not a loop's evasion, it is the
        // sentence's — and a run dictated with sentence punctuation is as much
        // the finding this detector was built on as a comma-free one.
        static bool Punct(char c) => c is > ' ' and < (char)0x80 && !AsciiAlnum(c);

        var words = new List<string>();
        foreach (var w in text.Split([' ', '\t', '\n', '\r'],
            StringSplitOptions.RemoveEmptyEntries))
        {
            // ASCII punctuation is stripped from both edges of a word, and a word that is only
            // punctuation is dropped.
            int start = 0, end = w.Length;
            while (start < end && Punct(w[start])) start++;
            while (end > start && Punct(w[end - 1])) end--;
            if (start < end) words.Add(new string([.. w[start..end].Select(Fold)]));
        }
        // For example, "Thank you. thank you, thank you thank you" folds to four copies of "thank
        // you", which gives n = 2 and r = 4.
        for (var n = 1; n <= 8; n++)
            for (var i = 0; i + 4 * n <= words.Count; i++)
            {
                var r = 1;
                // r counts the consecutive copies of words[i..i+n), starting from that first copy.
                while (i + (r + 1) * n <= words.Count)
                {
                    var equal = true;
                    for (var k = 0; k < n && equal; k++)
                        equal = words[i + k] == words[i + r * n + k];
                    if (!equal) break;
                    r++;
                }
                if (r >= 4) return true;
            }
        return false;
    }
}
