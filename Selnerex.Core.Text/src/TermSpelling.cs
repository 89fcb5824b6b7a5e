using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Selnerex.Core.Text;

/// <summary>
/// Respells words in a dictated transcript as the user's own terms. Cyrillic words are read
/// through a Latin transliteration and matched by sound against readings of the terms. Written
/// aliases of a term are matched by their folded spelling.
/// </summary>
public static partial class TermSpelling
{
    /// <summary>
    /// The replacements a pass performed, counted by reason.
    /// </summary>
    public sealed class Tally
    {
        /// <summary>A written alias of a term.</summary>
        public int Alias;

        /// <summary>A word whose devoiced final consonant matched a term.</summary>
        public int Devoice;

        /// <summary>The same, after a preposition, against the starter list.</summary>
        public int DevoiceStarter;

        /// <summary>Two words joined by "и" read as one term.</summary>
        public int AndWindow;

        /// <summary>True while nothing has been counted.</summary>
        public bool IsEmpty => Alias == 0 && Devoice == 0 && DevoiceStarter == 0 && AndWindow == 0;

        /// <summary>What was counted, or null when nothing was.</summary>
        public string? LogText
        {
            get
            {
                var parts = new List<string>();
                foreach (var (name, hits) in new (string, int)[] { ("alias", Alias), ("devoice", Devoice), ("devoice-starter", DevoiceStarter), ("and-window", AndWindow) })
                {
                    if (hits > 0) parts.Add($"{name} {hits}");
                }
                return parts.Count == 0 ? null : string.Join(", ", parts);
            }
        }

        /// <summary>Fold another pass's counts in.</summary>
        public void Add(Tally other)
        {
            Alias += other.Alias;
            Devoice += other.Devoice;
            DevoiceStarter += other.DevoiceStarter;
            AndWindow += other.AndWindow;
        }
    }

    /// <summary>
    /// Which of the optional corrections run.
    /// </summary>
    public sealed record Options
    {
        public bool Aliases { get; init; }
        public bool Devoice { get; init; }
        public bool DevoiceStarter { get; init; }
        public bool AndWindow { get; init; }

        public static readonly Options None = new();
        public static readonly Options Defaults = new()
        {
            Aliases = true,
            Devoice = true,
            DevoiceStarter = false,
            AndWindow = true,
        };
    }

    // MARK: entry point

    /// <summary>Common product and technical terms. A term list that ends with this list takes it
    /// as the shared lexicon rather than as the user's own terms.</summary>
    public static readonly string[] Starter =
    {
        "pull request", "merge request", "deploy", "Selnerex", "GitHub", "GitLab", "Bitbucket",
        "Git", "Docker", "Kubernetes", "Terraform", "Ansible", "Jenkins", "Nginx", "Grafana", "Sentry",
        "Kafka", "RabbitMQ", "ClickHouse", "Elasticsearch", "Postgres", "PostgreSQL", "MySQL",
        "MongoDB", "Vercel", "Netlify", "Heroku", "Cloudflare", "Supabase", "Firebase", "AWS",
        "Postman", "Swagger", "Homebrew", "npm", "pnpm", "Yarn", "Webpack",
        "Python", "JavaScript", "TypeScript", "Java", "Kotlin", "Swift", "SwiftUI", "Golang", "Rust",
        "PHP", "Django", "Laravel", "FastAPI", "React", "React Native", "Angular", "Svelte", "Tailwind",
        "Bootstrap", "Unity", "Xcode", "VS Code", "IntelliJ", "PyCharm", "Raycast",
        "API", "SDK", "JSON", "YAML", "README", "SQL", "HTML", "CSS", "URL", "PDF", "CSV", "XML",
        "HTTP", "DNS", "VPN", "SSH", "JWT", "CRM", "MVP", "KPI", "LLM", "GPT", "DevOps",
        "Slack", "Notion", "Linear", "Figma", "Jira", "Confluence", "Trello", "Zoom", "Dropbox",
        "Google Drive", "Google Docs", "Google Sheets", "Excel", "PowerPoint", "Outlook", "Keynote",
        "Photoshop", "Telegram", "WhatsApp", "Discord", "Skype", "Viber",
        "OpenAI", "ChatGPT", "Claude", "Anthropic", "Gemini", "Copilot", "Midjourney", "Perplexity",
        "Hugging Face", "Whisper", "DeepSeek", "Apple", "iPhone", "iPad", "MacBook", "iMac", "AirPods",
        "iCloud", "App Store", "TestFlight", "iOS", "macOS",
        "Google", "Gmail", "Chrome", "Firefox", "Windows", "Linux", "Ubuntu", "Microsoft", "YouTube",
        "TikTok", "Instagram", "Facebook", "LinkedIn", "Twitter", "Reddit", "Spotify", "Netflix",
        "Stripe", "PayPal", "Salesforce", "HubSpot", "Airtable", "Webflow", "Framer",
    };

    /// <summary>Replaces words of the transcript that read as one of the user's terms with the
    /// term's spelling.</summary>
    /// <param name="terms">The user's terms, optionally followed by the starter list.</param>
    /// <param name="names">Further spellings to match, such as names seen nearby.</param>
    /// <param name="protected">Lowercased spellings that are never replaced.</param>
    /// <param name="holding">Heard input to the term it was wrongly replaced with: the reading the
    /// input matches is held back unless it is part of that term.</param>
    /// <param name="aliases">Other spellings of each term.</param>
    public static string Apply(
        string text,
        IReadOnlyList<string> terms,
        IReadOnlyList<string>? names = null,
        IReadOnlySet<string>? @protected = null,
        IReadOnlyDictionary<string, string>? holding = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? aliases = null,
        Options? options = null,
        Tally? tally = null)
    {
        // Every optional argument falls back to an empty value, so each step below can use them
        // without null checks.
        names ??= Array.Empty<string>();
        @protected ??= new HashSet<string>();
        holding ??= new Dictionary<string, string>();
        aliases ??= new Dictionary<string, IReadOnlyList<string>>();
        options ??= Options.None;
        tally ??= new Tally();
        // The alias index is built only when aliases are switched on and some exist. It is reused
        // while the same table comes back.
        var alias = options.Aliases && aliases.Count > 0 ? AliasIndex.Cached(aliases) : null;
        // With no terms, no names and no alias index, nothing can be respelled.
        if (terms.Count == 0 && names.Count == 0 && alias is null) return text;
        // Without Latin-script aliases only Cyrillic text can be respelled.
        if (alias is not { Latin: true } && !text.Any(c => c >= '\u0400' && c <= '\u04FF')) return text;

        Lexicon own;
        Lexicon? shared = null;
        // The starter list counts as shared only when it fills the whole tail of terms in its
        // exact order. Otherwise every entry is treated as the user's own.
        if (terms.Count >= Starter.Length &&
            terms.Skip(terms.Count - Starter.Length).SequenceEqual(Starter))
        {
            own = new Lexicon(terms.Take(terms.Count - Starter.Length));
            shared = StarterLexicon;
        }
        else
        {
            own = new Lexicon(terms);
        }
        // The seen lexicon leaves out spellings the own lexicon already has, so a name that is
        // also a term is found as the user's term.
        var lexicons = new Lexicons(own, new Lexicon(names, own.Spellings), shared);
        if (lexicons.Own.IsEmpty && lexicons.Seen.IsEmpty && lexicons.Shared is null && alias is null) return text;

        var a = new ScalarText(text);
        var s = a.U;

        var devoice = options.Devoice || options.DevoiceStarter;
        // Folded spellings are filled in only when aliases are matched, since nothing else reads
        // them.
        var words = Tokens(s, devoice: devoice, fold: alias is not null);
        if (@protected.Count > 0)
        {
            foreach (var w in words)
            {
                // A protected word loses its candidacy and is flagged, which also keeps the alias
                // matcher off it. Non-candidate words are checked only when aliases are matched.
                if (!((w.Candidate || (alias is not null && !w.Literal)) && @protected.Contains(Chars.Lower(a.Sub(w.Start, w.End))))) continue;
                w.Candidate = false;
                w.Protected = true;
            }
        }

        // A held input that occurs in the text bars the reading it would match, unless that
        // reading is part of the term it was held against.
        var barred = new HashSet<string>();
        if (holding.Count > 0)
        {
            // Only the first two lowercased letters of each candidate word are kept, so a held
            // input counts as present when a candidate starts with the same two letters.
            var seen = new HashSet<string>(words.Where(w => w.Candidate).Select(w => FirstTwoLower(s[w.Start..w.End])));
            foreach (var (input, term) in holding)
            {
                var held = Chars.Scalars(input);
                if (!seen.Contains(FirstTwoLower(held))) continue;
                // The held input is tokenised alone and must come out as exactly one candidate
                // word before it is matched.
                var solo = Tokens(held, devoice, false);
                if (solo.Count != 1 || !solo[0].Candidate) continue;
                // The held input is matched with nothing held, and with the own and seen spellings
                // in the held set for the starter list.
                if (Match(solo, 0, held, lexicons, new HashSet<string>(), lexicons.Spellings, options) is { } found &&
                    !Chars.Lower(term).Contains(Chars.Lower(found.reading)))
                    barred.Add(Chars.Lower(found.reading));
            }
        }
        // The starter list is searched with the own and seen spellings in its held set, plus any
        // barred readings.
        var search = barred.Count == 0 ? lexicons.Spellings : new HashSet<string>(lexicons.Spellings.Concat(barred));
        var sb = new StringBuilder();
        int copyFrom = 0;
        int i = 0;
        while (i < words.Count)
        {
            // An alias match wins; it is counted as a plain term match where the phonetic match
            // finds the same term over the same words.
            (int length, string reading, Kind kind) found;
            // Alias matching goes first at each word, so a phonetic match never overrides an alias
            // that applies.
            if (alias is not null && alias.Match(words, i, s, options.Devoice) is { } hit)
            {
                // The phonetic check runs with no optional corrections, so it only tells whether a
                // plain term match would give the same result.
                var phonetic = words[i].Candidate ? Match(words, i, s, lexicons, barred, search, Options.None) : null;
                var same = phonetic is { } p && p.length == hit.Length && p.reading == hit.Term;
                found = (hit.Length, hit.Term, same ? Kind.Term : hit.Devoiced ? Kind.Devoice : Kind.Alias);
            }
            else if (words[i].Candidate && Match(words, i, s, lexicons, barred, search, options) is { } match) found = match;
            else { i++; continue; }
            // Kind.Term is not counted. A tally therefore records only the optional corrections.
            switch (found.kind)
            {
                case Kind.Alias: tally.Alias++; break;
                case Kind.Devoice: tally.Devoice++; break;
                case Kind.DevoiceStarter: tally.DevoiceStarter++; break;
                case Kind.AndWindow: tally.AndWindow++; break;
                default: break;
            }
            // A match of length n covers words i through i+n-1, and the text between them is
            // replaced too.
            var first = words[i];
            var last = words[i + found.length - 1];
            sb.Append(a.Sub(copyFrom, first.Start));
            string spell = found.reading;
            string head = Chars.First(found.reading);
            // A capitalised first word capitalises a term written all in lowercase: "деплой"
            // opening a sentence becomes "Deploy". A term with any capital, such as "iPhone",
            // keeps its spelling.
            if (first.Capitalized && head is not null && Chars.IsLower(head) && !Chars.Of(found.reading).Any(Chars.IsUpper))
                spell = Chars.Upper(head) + found.reading.Substring(head.Length);
            sb.Append(spell);
            copyFrom = last.End;
            i += found.length;
        }

        // Every replacement moves copyFrom to a word end above zero, so zero means nothing was
        // replaced and the input string comes back unchanged.
        if (copyFrom == 0) return text;
        sb.Append(a.Sub(copyFrom, s.Length));
        return sb.ToString();
    }

    private static bool IsCyrillic(int v) => v >= 0x0400 && v <= 0x04FF;
    /// <summary>
    /// Latin letters count only in ASCII. The whole Cyrillic block counts as letters, and other
    /// scalars go through the general alphabetic test.
    /// </summary>
    private static bool IsLetter(int v) => v < 128 ? v is >= 'a' and <= 'z' or >= 'A' and <= 'Z' : v is >= 0x0400 and <= 0x04FF || Chars.IsAlphabetic(v);
    private static bool IsSpace(int v) => v < 128 ? v == 32 || v is >= 9 and <= 13 : Chars.IsWhiteSpaceScalar(v);
    /// <summary>
    /// In the Cyrillic block, U+0400 to U+042F is uppercase and everything above it is lowercase.
    /// </summary>
    private static bool IsUpper(int v) => v < 128 ? v is >= 'A' and <= 'Z' : v is >= 0x0400 and <= 0x04FF ? v <= 0x042F : Chars.IsUppercaseScalar(v);

    private static bool IsDigitOrUnderscore(int v) => v is >= '0' and <= '9' or '_' || v >= 128 && Chars.IsNumeric(v);
    /// <summary>
    /// U+0410–U+042F maps 32 up to U+0430–U+044F. U+0400–U+040F maps 0x50 up to U+0450–U+045F.
    /// Other scalars are unchanged.
    /// </summary>
    private static int Lower(int v) => v is >= 0x0410 and <= 0x042F ? v + 32 : v is >= 0x0400 and <= 0x040F ? v + 0x50 : v;

    /// <summary>Splits the text into words, marking which of them may be respelled.</summary>
    private static List<Word> Tokens(int[] s, bool devoice = false, bool fold = false)
    {
        var words = new List<Word>();
        int i = 0;
        bool sentenceStart = true;
        while (i < s.Length)
        {
            if (!IsLetter(s[i]))
            {
                switch (s[i])
                {
                    // Line breaks and end punctuation make the next word open a sentence.
                    case '\n': case '!': case '.': case '?': case '…':
                        sentenceStart = true;
                        break;
                    // Opening quotes and brackets leave the sentence-start state as it is, so a
                    // quoted first word still opens the sentence.
                    case '"': case '(': case '«': case '“':
                        break;
                    default:
                        // Any other visible mark, such as a comma or dash, ends the sentence
                        // start. Whitespace does not.
                        if (!IsSpace(s[i])) sentenceStart = false;
                        break;
                }
                i++;
                continue;
            }

            int start = i;
            bool cyrillic = true;
            bool hyphenated = false;
            // A hyphen joins letters only inside a word. A leading hyphen, a trailing hyphen or
            // one before a non-letter ends the word.
            for (; i < s.Length; i++)
            {
                if (IsLetter(s[i])) cyrillic = cyrillic && IsCyrillic(s[i]);
                else if (s[i] == '-' && i > start && i + 1 < s.Length && IsLetter(s[i + 1])) hyphenated = true;
                else break;
            }
            bool opens = sentenceStart;
            sentenceStart = false;
            // Letters run together with digits or underscores are an identifier, not a word.
            if (i < s.Length && IsDigitOrUnderscore(s[i])) continue;
            if (start > 0 && IsDigitOrUnderscore(s[start - 1])) continue;

            int end = i;
            var word = new Word { Start = start, End = end, Capitalized = IsUpper(s[start]), SentenceStart = opens };
            var raw = s[start..end];
            word.AllCaps = !raw.Any(c => IsLetter(c) && !IsUpper(c));
            // Hyphens are not counted as letters.
            word.Letters = raw.Length - (hyphenated ? raw.Count(c => c == '-') : 0);
            word.Cyrillic = cyrillic;
            if (fold) word.Folded = FoldedOf(raw);
            if (!cyrillic)
            {
                if (fold) word.Literal = IsLiteral(s, start, end);
                words.Add(word);
                continue;
            }

            bool literal = IsLiteral(s, start, end);
            word.Literal = literal;
            var letters = Chars.FromScalars(raw.Where(c => c != '-').Select(Lower));
            // A hyphenated word counts as frequent only when every part is frequent.
            bool frequent = SplitHyphen(raw).All(part => FrequentWords.ContainsLowercase(Chars.FromScalars(part.Select(Lower))));
            word.Candidate = !literal && !frequent;
            if (word.Candidate)
            {
                word.Derived = DerivedEndings.Any(e => letters.EndsWith(e, StringComparison.Ordinal));
                word.Key = Latin(letters);
                var stems = Stems(letters);
                word.Stems = stems.Select(st => (Latin(st), st.Length)).ToList();
                // A stem also counts as common with "а" or "я" added back, and with "ё" read as
                // "е".
                bool common = RussianWords.IsCommon(Chars.FromScalars(raw.Select(Lower))) || stems.Any(stem =>
                    RussianWords.IsCommon(stem) || RussianWords.IsCommon(stem + "а") || RussianWords.IsCommon(stem + "я") ||
                    FrequentWords.ContainsLowercase(stem.Replace("ё", "е")));
                bool firstName = word.Capitalized && RussianWords.IsFirstName(letters);
                // A capitalised first name counts as common here but not for OwnCommon.
                word.Common = common | firstName;
                word.OwnCommon = common && !firstName;
                word.Russian = common;
                // Only uncommon words get a devoiced key. The final consonant is swapped for its
                // partner: "гитхап" gives "githab".
                if (devoice && !common && letters.Length > 0 && VoicingPartner.TryGetValue(letters[^1], out var partner))
                    word.Devoiced = Latin(letters[..^1] + partner);
            }
            words.Add(word);
        }
        return words;
    }

    /// <summary>Whether the whitespace-delimited token around the word looks like code, a path,
    /// an address or markup.</summary>
    private static bool IsLiteral(int[] s, int start, int end)
    {
        // The check spans the whole whitespace-delimited token, so a word inside "foo/бар" or
        // "@имя" is literal.
        int from = start, to = end;
        while (from > 0 && !IsSpace(s[from - 1])) from--;
        while (to < s.Length && !IsSpace(s[to])) to++;
        for (int k = from; k < to; k++)
        {
            switch (s[k])
            {
                case '#': case '*': case '/': case '<': case '=': case '>': case '@': case '[': case '\\':
                case ']': case '^': case '_': case '`': case '{': case '|': case '}': case '~':
                    return true;
                case '.':
                    // A dot counts only when a letter follows it, as in "file.txt". A
                    // sentence-ending dot does not.
                    if (k + 1 < to && IsLetter(s[k + 1])) return true;
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Empty parts from repeated or edge hyphens are dropped.
    /// </summary>
    private static IEnumerable<int[]> SplitHyphen(int[] raw)
    {
        var part = new List<int>();
        foreach (var c in raw)
        {
            if (c == '-')
            {
                if (part.Count > 0) yield return part.ToArray();
                part.Clear();
            }
            else part.Add(c);
        }
        if (part.Count > 0) yield return part.ToArray();
    }

    /// <summary>The word without each case ending it carries, where enough of a stem remains.</summary>
    private static List<string> Stems(string w)
    {
        var stems = new List<string>();
        // Every ending that fits adds a stem. "серверами" yields "сервер" from "ами" and "сервера"
        // from "и".
        foreach (var (ending, full) in Endings)
        {
            if (!w.EndsWith(ending, StringComparison.Ordinal)) continue;
            var stem = w[..^ending.Length];
            // Stems of three or four letters need a Full ending. Longer stems are taken after any
            // ending.
            if (stem.Length >= 3 && (stem.Length > 4 | full))
            {
                stems.Add(stem);
                // A stem ending in a vowel before a soft-vowel ending also gets "й" back: "хоккея"
                // yields "хокке" and "хоккей".
                if ("аеёиоуыэюя".Contains(stem[^1]) && "яюеёи".Contains(ending[0])) stems.Add(stem + "й");
            }
        }
        return stems;
    }

    /// <summary>The letters of a word lowercased, with "ё" folded to "е".</summary>
    private static string FoldedOf(IEnumerable<int> w)
    {
        var sb = new StringBuilder();
        foreach (var c in w)
        {
            // Hyphens and other non-letters are dropped from the folded form.
            if (!IsLetter(c)) continue;
            if (c is >= 'A' and <= 'Z') sb.Append((char)(c + 32));
            else if (c < 128 || c is >= 0x0430 and <= 0x044F) sb.Append(char.ConvertFromUtf32(c));
            else if (c is 0x0401 or 0x0451) sb.Append('е');
            else if (c is >= 0x0400 and <= 0x04FF) sb.Append((char)Lower(c));
            else sb.Append(Chars.Lower(char.ConvertFromUtf32(c)));
        }
        return sb.ToString();
    }

    /// <summary>The term the words from i on read as: how many words it takes, its spelling and why.</summary>
    private static (int length, string reading, Kind kind)? Match(List<Word> words, int i, int[] s, Lexicons lexicons, HashSet<string> held, HashSet<string> sharedHeld, Options? options = null)
    {
        options ??= Options.None;
        int run = 1;
        // A span grows over at most four adjacent candidate words, each separated from the
        // previous one by a single space.
        for (; run < 4 && i + run < words.Count && words[i + run].Candidate && words[i + run].Start == words[i + run - 1].End + 1 && s[words[i + run - 1].End] == ' '; run++) { }

        var w0 = words[i];
        // A capitalised neighbour candidate: a single word of a name is not matched against the starter list.
        bool paired = false;
        if (w0.Capitalized)
        {
            // A capitalised candidate directly before or after this word pairs with it, unless
            // both open a sentence.
            foreach (var other in new[] { i > 0 ? words[i - 1] : null, i + 1 < words.Count ? words[i + 1] : null })
            {
                if (other is null || !other.Candidate || !other.Capitalized) continue;
                if (other.SentenceStart && w0.SentenceStart) continue;
                if (other.End + 1 == w0.Start || w0.End + 1 == other.Start) paired = true;
            }
        }
        // Only a capital inside a sentence and not in an all-caps word marks a name.
        bool named = w0.Capitalized && !w0.SentenceStart && !w0.AllCaps;

        // The pattern is a word, a lowercase "и" of one letter and a non-derived candidate, all
        // one space apart. The first word and "и" are kept as a "...i" prefix on the key.
        if (options.AndWindow && i + 2 < words.Count && words[i + 2].Candidate && !words[i + 2].Derived &&
            words[i + 1].Letters == 1 && s[words[i + 1].Start] == 'и' &&
            words[i + 1].Start == w0.End + 1 && s[w0.End] == ' ' &&
            words[i + 2].Start == words[i + 1].End + 1 && s[words[i + 1].End] == ' ')
        {
            var second = words[i + 2];
            var head = w0.Key + "i";
            var keys = new List<Key> { new(head + second.Key, false, true) };
            // Stem keys are Strong only when the Cyrillic stem is over four letters.
            keys.AddRange(second.Stems.Select(st => new Key(head + st.Item1, true, st.Item2 > 4)));
            var pair = new[] { w0, second };
            if (!lexicons.Own.IsEmpty)
            {
                bool ownCommon = pair.All(x => x.OwnCommon);
                // When both words are ordinary Russian, only strong keys are tried against the
                // user's terms.
                var own = lexicons.Own.Best(ownCommon ? keys.Where(k => k.Strong).ToList() : keys, named, held, ownCommon, 8);
                if (own is not null) return (3, own, Kind.AndWindow);
            }
            if (!pair.All(x => x.Common))
            {
                var seen = lexicons.Seen.Best(keys, named, held, false, 8);
                if (seen is not null) return (3, seen, Kind.AndWindow);
                var shared = lexicons.Shared?.Best(keys, named, sharedHeld, false, 8);
                if (shared is not null) return (3, shared, Kind.AndWindow);
            }
        }

        // The longest span is tried first, so a multi-word term wins over a match on its first
        // word.
        for (int t = run; t >= 1; t--)
        {
            var span = words.Skip(i).Take(t).ToList();
            var last = words[i + t - 1];
            if (last.Derived) continue;
            var head = string.Concat(words.Skip(i).Take(t - 1).Select(x => x.Key));
            // Keys under three sounds are never looked up.
            if (head.Length + last.Key.Length < 3) continue;
            var keys = new List<Key> { new(head + last.Key, false, true) };
            keys.AddRange(last.Stems.Select(st => new Key(head + st.Item1, true, st.Item2 > 4)));
            if (!lexicons.Own.IsEmpty)
            {
                bool ownCommon = span.All(x => x.OwnCommon);
                var own = lexicons.Own.Best(ownCommon ? keys.Where(k => k.Strong).ToList() : keys, named, held, ownCommon, 0);
                if (own is not null) return (t, own, Kind.Term);
            }
            // A span of nothing but common words may still match the user's terms, but never seen
            // names or the starter list.
            if (span.All(x => x.Common)) continue;
            var seen = lexicons.Seen.Best(keys, named, held, false, 0);
            if (seen is not null) return (t, seen, Kind.Term);
            // A single word of a capitalised pair is not matched against the starter list.
            if (t == 1 && paired) continue;
            var shared = lexicons.Shared?.Best(keys, named, sharedHeld, false, 0);
            if (shared is not null) return (t, shared, Kind.Term);
        }

        if (!options.Devoice && !options.DevoiceStarter) return null;
        bool afterPreposition = false;
        if (options.DevoiceStarter && i > 0)
        {
            var prev = words[i - 1];
            if (prev.Cyrillic && prev.End + 1 == w0.Start && s[prev.End] == ' ')
                afterPreposition = Prepositions.Contains(Chars.FromScalars(s[prev.Start..prev.End].Select(Lower)));
        }
        // With only DevoiceStarter on, the devoiced pass runs only after a preposition.
        if (!(options.Devoice | afterPreposition)) return null;

        for (int t = run; t >= 1; t--)
        {
            var span = words.Skip(i).Take(t).ToList();
            var last = words[i + t - 1];
            if (last.Derived || last.Devoiced is not { } devoiced) continue;
            var key = string.Concat(words.Skip(i).Take(t - 1).Select(x => x.Key)) + devoiced;
            // Allowance is 0 up to seven sounds, so devoiced keys of three to seven sounds are
            // looked up.
            if (key.Length < 3 || Allowance(key.Length) != 0) continue;
            var keys = new List<Key> { new(key, false, true) };
            if (options.Devoice && !lexicons.Own.IsEmpty)
            {
                var own = lexicons.Own.Best(keys, named, held, true, 0);
                if (own is not null) return (t, own, Kind.Devoice);
            }
            // The starter list is tried only after a preposition, and never for a common last
            // word.
            if (!afterPreposition || last.Common) continue;
            if (span.All(x => x.Common) || (t == 1 && paired)) continue;
            var shared = lexicons.Shared?.Best(keys, named, sharedHeld, true, 0);
            if (shared is not null) return (t, shared, Kind.DevoiceStarter);
        }
        return null;
    }

    private sealed class Word
    {
        public int Start, End;
        public bool Candidate;
        /// <summary>Begins with a capital letter.</summary>
        public bool Capitalized;
        public bool AllCaps;
        /// <summary>Opens a sentence.</summary>
        public bool SentenceStart;
        public int Letters;
        /// <summary>Ends in a verb or adjective ending.</summary>
        public bool Derived;
        /// <summary>A common Russian word or, when capitalised, a first name.</summary>
        public bool Common;
        /// <summary>A common Russian word that is not a first name.</summary>
        public bool OwnCommon;
        public bool Cyrillic;
        /// <summary>Part of a token that looks like code, a path, an address or markup.</summary>
        public bool Literal;
        /// <summary>The user has protected this spelling.</summary>
        public bool Protected;
        /// <summary>A common Russian word.</summary>
        public bool Russian;
        /// <summary>The transliteration with the final consonant swapped for its voicing partner.</summary>
        public string? Devoiced;
        public string Key = "";
        public List<(string, int)> Stems = new();
        /// <summary>The word lowercased, for matching aliases.</summary>
        public string Folded = "";
    }

    /// <summary>
    /// The user's own terms, the other seen spellings, and the starter list when it was passed.
    /// </summary>
    private sealed class Lexicons
    {
        public readonly Lexicon Own, Seen;
        public readonly Lexicon? Shared;
        /// <summary>The spellings of the own and seen lexicons.</summary>
        public readonly HashSet<string> Spellings;
        public Lexicons(Lexicon own, Lexicon seen, Lexicon? shared)
        {
            Own = own;
            Seen = seen;
            Shared = shared;
            Spellings = new HashSet<string>(own.Spellings.Concat(seen.Spellings));
        }
    }

    /// <summary>
    /// Built on first use and reused by every later call.
    /// </summary>
    private static Lexicon? starterLexicon;
    private static Lexicon StarterLexicon => starterLexicon ??= new Lexicon(Starter);

    /// <summary>
    /// Stem marks a key built from a stem. Strong keys may still be tried when the words are
    /// ordinary Russian.
    /// </summary>
    private readonly record struct Key(string Text, bool Stem, bool Strong);

    /// <summary>Verb and adjective endings; a word ending in one is not matched whole.</summary>
    private static readonly string[] DerivedEndings =
    {
        "ть", "ться", "тся", "чь",
        "сь", "ся",
        "ешь", "ишь", "ует", "уют",
        "ский", "ская", "ское", "ские", "ского", "ской", "ским", "ских",
        "ный", "ная", "ное", "ные", "ного", "ному", "ным", "ных",
        "овый", "овая", "овое", "овые",
    };

    /// <summary>Case endings; Full allows a stem of three or four letters.</summary>
    private static readonly (string E, bool Full)[] Endings =
    {
        ("ами", false), ("ями", false), ("ом", true), ("ем", false),
        ("ой", true), ("ей", false), ("ою", false), ("ею", false),
        ("ов", true), ("ев", false), ("ам", false), ("ям", false), ("ах", false), ("ях", false),
        ("а", true), ("я", false), ("у", true), ("ю", true), ("е", true), ("ы", true), ("и", false),
    };

    private static bool Exact(string key, Reading r, bool stem)
    {
        // Tries every alternative of each slot in turn. A stem key may end at Tail or later.
        bool From(int i, int j)
        {
            if (i == key.Length && (j == r.Slots.Length || (stem && j >= r.Tail))) return true;
            if (j >= r.Slots.Length) return false;
            foreach (var a in r.Slots[j].Alts)
                if (i + a.Length <= key.Length && string.CompareOrdinal(key, i, a, 0, a.Length) == 0 && From(i + a.Length, j + 1)) return true;
            return false;
        }
        return From(0, 0);
    }

    private static string Latin(string w)
    {
        var sb = new StringBuilder(w.Length + 4);
        // "е", "ё", "ю" and "я" take a leading "y" at the start and after a vowel, "й", "ъ" or
        // "ь": "ель" gives "yel".
        bool start = true;
        foreach (var ch in w)
        {
            string r = ch switch
            {
                'а' => "a", 'б' => "b", 'в' => "v", 'г' => "g", 'д' => "d", 'е' => start ? "ye" : "e",
                'ё' => start ? "yo" : "o", 'ж' => "zh", 'з' => "z", 'и' => "i", 'й' => "i", 'к' => "k",
                'л' => "l", 'м' => "m", 'н' => "n", 'о' => "o", 'п' => "p", 'р' => "r", 'с' => "s",
                'т' => "t", 'у' => "u", 'ф' => "f", 'х' => "h", 'ц' => "ts", 'ч' => "ch", 'ш' => "sh",
                'щ' => "sh", 'ы' => "y", 'э' => "e", 'ю' => start ? "yu" : "u", 'я' => start ? "ya" : "a",
                'ъ' or 'ь' => "", _ => "?",
            };
            start = ch is 'а' or 'е' or 'и' or 'й' or 'о' or 'у' or 'ъ' or 'ы' or 'ь' or 'э' or 'ю' or 'я' or 'ё';
            // "дж" is written as one "j".
            if (ch == 'ж' && sb.Length > 0 && sb[sb.Length - 1] == 'd') sb[sb.Length - 1] = 'j';
            else sb.Append(r);
        }
        return sb.ToString();
    }

    /// <summary>A vowel sound in a transliterated key.</summary>
    private static bool IsVowel(char b) => b is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';

    /// <summary>How each Latin letter's name is said, for terms spelled out letter by letter.</summary>
    private static readonly Dictionary<char, string[]> LetterNames = new()
    {
        ['a'] = new[] { "ei", "a" }, ['b'] = new[] { "bi", "be" }, ['c'] = new[] { "si", "tse" },
        ['d'] = new[] { "di", "de" }, ['e'] = new[] { "i", "e" }, ['f'] = new[] { "ef" },
        ['g'] = new[] { "ji", "ge", "zhe" }, ['h'] = new[] { "eich", "ash", "ha" }, ['i'] = new[] { "ai", "i" },
        ['j'] = new[] { "jei" }, ['k'] = new[] { "kei", "ka" }, ['l'] = new[] { "el" },
        ['m'] = new[] { "em" }, ['n'] = new[] { "en" }, ['o'] = new[] { "ou", "o" },
        ['p'] = new[] { "pi", "pe" }, ['q'] = new[] { "kyu", "ku" }, ['r'] = new[] { "ar", "er" },
        ['s'] = new[] { "es" }, ['t'] = new[] { "ti", "te" }, ['u'] = new[] { "yu", "u" },
        ['v'] = new[] { "vi", "ve" }, ['w'] = new[] { "dablyu", "dablu" }, ['x'] = new[] { "eks", "iks" },
        ['y'] = new[] { "uai", "vai", "igrek" }, ['z'] = new[] { "zed", "zi", "zet" },
    };
    private static Slot S(params string[] alts) => new(alts);
    private static Slot LetterSlot(char c) => new(LetterNames.TryGetValue(c, out var names) ? names : new[] { "?" });
    private static bool VowelLetter(char c) => c is 'a' or 'e' or 'i' or 'o' or 'u';

    /// <summary>
    /// The sounds a lowercase Latin word may be read as, one slot per letter or letter group.
    /// </summary>
    private static List<Slot> WordSlots(char[] w)
    {
        // "e", "i" and "y" soften a preceding "c" or "g".
        bool Soft(char? nxt) => nxt is 'e' or 'i' or 'y';
        var slots = new List<Slot>();
        for (int i = 0; i < w.Length;)
        {
            char? E(int k) => k >= 0 && k < w.Length ? w[k] : null;
            bool At(string prefix)
            {
                if (i + prefix.Length > w.Length) return false;
                for (int k = 0; k < prefix.Length; k++)
                    if (w[i + k] != prefix[k]) return false;
                return true;
            }
            var c = w[i];

            // "ow" followed by a consonant, by "e" or at the end reads as a diphthong or "ov".
            if (c == 'o' && E(i + 1) == 'w' && (!VowelLetter(E(i + 2) ?? 'x') || E(i + 2) == 'e'))
            { slots.Add(S("au", "ou", "o", "ov")); i += 2; continue; }
            if (c == 'g' && E(i + 1) == 'e' && i + 2 == w.Length && i > 0) { slots.Add(S("j", "zh", "g")); i += 2; continue; }
            // A final "le" after a consonant reads "l" or "el": "Google" gives "gugl" or "gugel".
            if (c == 'l' && E(i + 1) == 'e' && i + 2 == w.Length && i > 0 && !VowelLetter(E(i - 1) ?? 'a')) { slots.Add(S("l", "el")); i += 2; continue; }
            if (c == 'x' && E(i + 1) == 'c' && Soft(E(i + 2))) { slots.Add(S("ks")); i += 2; continue; }
            if (i == 0 && c == 'k' && E(1) == 'n') { slots.Add(S("n", "kn")); i += 2; continue; }
            if (i == 0 && c == 'w' && E(1) == 'r') { slots.Add(S("r")); i += 2; continue; }
            // Multi is tried in array order, so "tch" wins over "ch" and "sch" over "sh".
            var digraph = Multi.FirstOrDefault(m => At(m.L));
            if (digraph.L != null) { slots.Add(new Slot(digraph.Alts)); i += digraph.L.Length; continue; }

            var next = E(i + 1);
            if (!VowelLetter(c) && c != 'y' && next == c)
            {
                // A doubled consonant is read once or twice.
                var o = WordSlots(E(i + 2) is char after ? new[] { c, after } : new[] { c })[0].Alts;
                slots.Add(new Slot(o.Concat(o.Select(x => x + x))));
                i += 2;
                continue;
            }
            // A vowel before a single consonant and a final "e" is long.
            var loanword = next is { } n && !VowelLetter(n) && n != 'y';
            // A vowel, one consonant and a final "e", as in "share" or "time".
            var geminate = loanword && E(i + 2) is 'e' && i + 3 == w.Length;
            // The vowel two letters back and the consonant just before it harden a following "e".
            var hard = i >= 2 && !VowelLetter(w[i - 1]) && VowelLetter(w[i - 2]);
            switch (c)
            {
                case 'a':
                    if (geminate) slots.Add(next == 'r' ? S("e", "ei") : S("ei"));
                    else slots.Add(new Slot(new[] { "a", "e", "ei" }.Concat(E(i - 1) == 'w' || (E(i - 1) == 'h' && E(i - 2) == 'w') ? new[] { "o" } : Array.Empty<string>())));
                    break;
                case 'e':
                    if (i == 0) slots.Add(S("e", "i"));
                    else if (i == w.Length - 1) slots.Add(hard ? S("", "e") : S("", "e", "i"));
                    else slots.Add(hard ? S("", "e") : S("e", "i"));
                    break;
                // Before "ve" the vowel may still read "i".
                case 'i': slots.Add(geminate && next != 'v' ? S("ai") : S("i", "ai")); break;
                case 'o': slots.Add(S("o", "ou")); break;
                case 'u': slots.Add(geminate ? S("u", "yu") : S("a", "u", "yu")); break;
                case 'y':
                    // Before a vowel at the start it is a consonant; otherwise its reading depends on
                    // how many consonants follow before the next vowel.
                    if (i == 0 && next is char yc && VowelLetter(yc)) slots.Add(S("y"));
                    else
                    {
                        int lead = 0, q = i + 1;
                        for (; E(q) is { } lc && !VowelLetter(lc) && lc != 'y'; q++)
                            if (!(lc == 'h' && q > i + 1 && "tpcs".Contains(w[q - 1]))) lead++; // "th", "ph", "ch", "sh" count once
                        if (next is null && lead == 0) { slots.Add(S("i", "ai")); break; }
                        // One consonant and then a vowel gives "ai". "Python" reads "p", "ai",
                        // "t", "o", "n", since "th" counts once.
                        if (lead == 1 && E(q) is { }) { slots.Add(S("ai")); break; }
                        slots.Add(lead >= 2 ? S("i") : S("i", "ai"));
                    }
                    break;
                case 'b': slots.Add(S("b")); break;
                case 'c': slots.Add(Soft(next) ? S("s", "ts") : S("k")); break;
                case 'd': slots.Add(S("d")); break;
                case 'f': slots.Add(S("f")); break;
                case 'g': slots.Add(Soft(next) ? S("g", "j") : S("g")); break;
                // "h" may also be heard as "g".
                case 'h': slots.Add(S("h", "g")); break;
                case 'j': slots.Add(S("j")); break;
                case 'k': slots.Add(S("k")); break;
                case 'l': slots.Add(S("l")); break;
                case 'm': slots.Add(S("m")); break;
                case 'n': slots.Add(S("n")); break;
                case 'p': slots.Add(S("p")); break;
                case 'q': slots.Add(S("k")); break;
                case 'r': slots.Add(S("r")); break;
                case 's': slots.Add(S("s", "z")); break;
                case 'z': slots.Add(S("z", "ts")); break;
                case 't': slots.Add(S("t")); break;
                case 'v': slots.Add(S("v")); break;
                case 'w': slots.Add(S("v", "u")); break;
                // An initial "x" may be its letter name or "z".
                case 'x': slots.Add(i == 0 ? S("eks", "iks", "z") : S("ks", "kz")); break;
            }
            i++;
        }
        return slots;
    }

    private static string FoldDiacritics(string s)
    {
        // ASCII input is returned as it is.
        if (s.All(c => c < 128)) return s;
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static bool IsAsciiLetter(string c) => c.Length == 1 && char.IsAsciiLetter(c[0]);

    /// <summary>The ways a Latin-script term may be said, or null when it cannot be read.</summary>
    private static List<Reading>? Readings(string term)
    {
        var folded = FoldDiacritics(Chars.Trim(term));
        // A term that is in Cyrillic, has a digit or has fewer than three ASCII letters has no
        // reading. Such terms stay in Spellings but are never matched by sound.
        if (folded.Any(c => c >= '\u0400' && c <= '\u04FF') || Chars.Of(folded).Any(Chars.IsNumber) || Chars.Of(folded).Count(IsAsciiLetter) < 3) return null;

        var parts = new List<List<List<Slot>>>();
        // Apostrophes stay within a piece but are dropped with the other non-letters.
        foreach (var piece in Chars.Split(folded, c => !IsAsciiLetter(c) && c != "'" && c != "’"))
        {
            foreach (var segment in Segments(piece.Where(char.IsAsciiLetter).ToArray()))
            {
                var lower = segment.Select(char.ToLowerInvariant).ToArray();
                var hasVowel = lower.Any(c => VowelLetter(c) || c == 'y');
                // Capitals or no vowels: spelled out letter by letter.
                var spelled = (segment.Length >= 2 && segment.All(char.IsAsciiLetterUpper)) || !hasVowel;
                List<List<Slot>> options;
                if (segment.Length == 1)
                {
                    options = new() { new() { LetterSlot(lower[0]) }, WordSlots(lower) };
                }
                else if (spelled)
                {
                    options = new() { lower.Select(LetterSlot).ToList() };
                    // An all-caps segment also gets a word reading when it holds a vowel, except
                    // an "a" before "u" or "w": "JSON" does, "AWS" does not.
                    if (Enumerable.Range(0, lower.Length).Any(k => (VowelLetter(lower[k]) || lower[k] == 'y') && !(lower[k] == 'a' && k + 1 < lower.Length && lower[k + 1] is 'u' or 'w')))
                        options.Add(WordSlots(lower));
                    var rest = lower.Skip(1).ToArray();
                    // "JSON" also reads as "jei" plus the word reading of "son".
                    if (rest.Length >= 2 && !VowelLetter(rest[0]) && rest.Any(VowelLetter))
                        options.Add(new List<Slot> { LetterSlot(lower[0]) }.Concat(WordSlots(rest)).ToList());
                }
                else
                {
                    options = new() { WordSlots(lower) };
                    // An initial consonant pair that does not open English words: the first letter may be its name.
                    if (lower.Length >= 3 && !VowelLetter(lower[0]) && !VowelLetter(lower[1]) && lower[1] != 'y' && !Onsets.Contains(new string(lower, 0, 2)) && lower[0] != 'x')
                        options.Add(new List<Slot> { LetterSlot(lower[0]) }.Concat(WordSlots(lower.Skip(1).ToArray())).ToList());
                }
                parts.Add(options.Where(o => o.Count > 0).ToList());
            }
        }

        var combos = new List<List<Slot>> { new() };
        foreach (var options in parts)
        {
            if (options.Count == 0) continue;
            // Readings multiply across parts. Only the first 24 combinations are kept, so later
            // alternatives of long terms are dropped.
            combos = combos.SelectMany(prefix => options.Select(o => prefix.Concat(o).ToList())).ToList();
            if (combos.Count > 24) combos = combos.Take(24).ToList();
        }
        var lastLetter = Chars.Last(folded);
        // Only a final "a", "i", "o" or "u" marks a vowel ending. A silent final "e" does not.
        bool vowelEnd = lastLetter is not null && Chars.In(lastLetter, "aiouAIOU");
        var readings = combos.Where(v => v.Count > 0).Select(v => new Reading(v, vowelEnd)).ToList();
        return readings.Count == 0 ? null : readings;
    }

    /// <summary>Splits camel-case runs: "ClickHouse" into "Click" and "House", "HTMLParser" into "HTML" and "Parser".</summary>
    private static List<char[]> Segments(char[] w)
    {
        var segments = new List<char[]>();
        var current = new List<char>();
        for (int k = 0; k < w.Length; k++)
        {
            char ch = w[k];
            if (current.Count > 0)
            {
                char prev = current[^1];
                char? next = k + 1 < w.Length ? w[k + 1] : null;
                if ((char.IsAsciiLetterLower(prev) && char.IsAsciiLetterUpper(ch)) ||
                    (char.IsAsciiLetterUpper(prev) && char.IsAsciiLetterUpper(ch) && next is char n && char.IsAsciiLetterLower(n) && current.Count > 1))
                {
                    segments.Add(current.ToArray());
                    current.Clear();
                }
            }
            current.Add(ch);
        }
        if (current.Count > 0) segments.Add(current.ToArray());
        return segments;
    }

    /// <summary>Letter groups read as one sound, tried before single letters.</summary>
    private static readonly (string L, string[] Alts)[] Multi =
    {
        ("tion", new[] { "shn", "shen", "shon", "shan" }), ("sion", new[] { "shn", "shen", "zhn", "zhen" }),
        ("ture", new[] { "cher", "chur", "tur" }),
        ("igh", new[] { "ai" }), ("tch", new[] { "ch" }), ("sch", new[] { "sh", "sk" }),
        ("ph", new[] { "f" }), ("th", new[] { "t", "s", "z", "th" }), ("sh", new[] { "sh" }), ("ch", new[] { "ch", "k" }), ("ck", new[] { "k" }),
        ("qu", new[] { "kv", "k" }), ("wh", new[] { "v", "u" }), ("dg", new[] { "j" }), ("dj", new[] { "j" }), ("gh", new[] { "g" }),
        ("ee", new[] { "i" }), ("ea", new[] { "i", "e", "ea", "ia" }), ("ie", new[] { "i", "ai", "ie" }), ("oo", new[] { "u" }),
        ("ou", new[] { "au", "u", "o", "ou" }), ("ai", new[] { "ei", "ai" }), ("ay", new[] { "ei", "ai" }),
        ("ei", new[] { "ei", "i", "ai" }), ("ey", new[] { "ei", "i", "ai" }), ("oi", new[] { "oi" }), ("oy", new[] { "oi" }),
        ("au", new[] { "o", "au" }), ("aw", new[] { "o", "au" }), ("eu", new[] { "yu", "u", "eu" }), ("ew", new[] { "yu", "u", "eu" }),
        ("ui", new[] { "u", "ui", "i" }), ("oa", new[] { "o", "ou" }),
    };
    internal static string FirstTwoLower(IEnumerable<int> w) => Chars.FromScalars(w.Take(2).Select(Lower));

    /// <summary>The edit distance a key of this length may be off by.</summary>
    private static int Allowance(int length) => length <= 7 ? 0 : length <= 10 ? 1 : length <= 13 ? 2 : 3;

    /// <summary>A voiced consonant and its voiceless partner.</summary>
    private static bool Voicing(char a, char b) =>
        (a, b) is ('b', 'p') or ('p', 'b') or ('d', 't') or ('t', 'd') or ('g', 'k') or ('k', 'g') or ('v', 'f') or ('f', 'v') or ('z', 's') or ('s', 'z');

    /// <summary>
    /// The cheapest way the key reads as the reading, or null when it costs more than the allowance.
    /// Skipping a vowel is cheap and skipping a consonant dear; a vowel for a vowel or a consonant
    /// for its voicing partner costs 1, any other substitution 2.
    /// </summary>
    private static int? Cost(string key, Reading r, int allowance, bool stem)
    {
        // dp[f, q]: f key sounds consumed, q slots consumed.
        int b = key.Length, c = r.Slots.Length, width = c + 1;
        // dp[f * width + q] holds the cheapest cost of reading f key sounds over q slots.
        var dp = new int[(b + 1) * width];
        // The fill stands for an unreached cell and stays above any allowance.
        Array.Fill(dp, int.MaxValue / 4);
        dp[0] = 0;

        // The furthest key position reached within the allowance; past it nothing can match.
        int reach = 0;
        void Relax(int f, int q, int s)
        {
            if (s < dp[f * width + q])
            {
                dp[f * width + q] = s;
                if (s <= allowance && f > reach) reach = f;
            }
        }

        for (int f = 0; f <= b; f++)
        {
            // Every move raises f or q, so a row beyond reach cannot come back within the
            // allowance.
            if (f > reach) return null;
            for (int q = 0; q <= c; q++)
            {
                int s = dp[f * width + q];
                if (s > allowance) continue;
                if (q < c)
                    foreach (var a in r.Slots[q].Alts)
                    {
                        if (a.Length == 0) Relax(f, q + 1, s);
                        else if (f + a.Length <= b && string.CompareOrdinal(key, f, a, 0, a.Length) == 0) Relax(f + a.Length, q + 1, s);
                    }
                // A consonant slot can be skipped only after the first key sound. Vowel slots may
                // also be skipped before it.
                if (q < c && (f > 0 || r.Slots[q].Vowel)) Relax(f, q + 1, s + r.Slots[q].DropCost);
                // The first key sound is never inserted or substituted, so it must begin an
                // alternative of a slot.
                if (f > 0 && f < b && q < c)
                {
                    Relax(f + 1, q, s + (IsVowel(key[f]) ? 1 : 3));
                    foreach (var a in r.Slots[q].Alts)
                    {
                        if (a.Length != 1) continue;
                        // Only one-letter alternatives are substituted. Key "paiten" against
                        // "Python" costs 1, "e" for "o".
                        int c0 = a[0] == key[f] ? 0 : (IsVowel(a[0]) && IsVowel(key[f])) || Voicing(a[0], key[f]) ? 1 : 2;
                        Relax(f + 1, q + 1, s + c0);
                    }
                }
            }
        }
        int d = dp[b * width + c];
        // A stem key may stop at any slot from Tail on, leaving the final vowels unread.
        if (stem) for (int q = r.Tail; q <= c; q++) d = Math.Min(d, dp[b * width + q]);
        return d > allowance ? null : d;
    }

    /// <summary>Consonant pairs that open English words.</summary>
    private static readonly HashSet<string> Onsets = new()
    {
        "bl", "br", "cl", "cr", "dr", "fl", "fr", "gl", "gr", "pl", "pr", "sc", "sk", "sl", "sm", "sn", "sp", "st",
        "sw", "tr", "tw", "th", "sh", "ch", "ph", "wh", "wr", "kn", "qu", "dj", "sq", "sv", "kl", "kr", "ts",
    };

    /// <summary>The voicing partner of each paired Russian consonant.</summary>
    private static readonly Dictionary<char, char> VoicingPartner = new()
    {
        ['г'] = 'к', ['к'] = 'г', ['д'] = 'т', ['т'] = 'д', ['б'] = 'п', ['п'] = 'б',
        ['з'] = 'с', ['с'] = 'з', ['в'] = 'ф', ['ф'] = 'в', ['ж'] = 'ш', ['ш'] = 'ж',
    };

    /// <summary>Russian prepositions, after which a devoiced word is matched against the starter list.</summary>
    private static readonly HashSet<string> Prepositions = new()
    {
        "в", "во", "на", "с", "со", "к", "ко", "у", "о", "об", "обо", "от", "ото", "до", "из", "за", "по", "под",
        "подо", "при", "про", "для", "без", "безо", "через", "над", "перед", "передо", "между", "из-за", "из-под",
    };

    /// <summary>
    /// Aliases indexed by the first letter of their first word.
    /// The index of the last table passed is kept and reused while the table is unchanged.
    /// </summary>
    private sealed class AliasIndex
    {
        /// <summary>Some alias is not written in Cyrillic.</summary>
        public bool Latin;

        public sealed record Form(string Term, string[] Words, bool Cyrillic);
        /// <summary>Keyed by the folded first letter, longest first within it.</summary>
        public readonly Dictionary<string, List<Form>> ByFirst = new();

        private AliasIndex(IReadOnlyDictionary<string, IReadOnlyList<string>> aliases)
        {
            // Terms are read in ordinal order so the index is the same for the same table.
            foreach (var term in aliases.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                var written = Chars.Trim(term);
                if (written.Length == 0) continue;
                foreach (var variation in aliases[term])
                {
                    var words = Chars.SplitWhitespace(variation).Select(w => FoldedOf(Chars.Scalars(w))).ToArray();
                    // A variation with an empty word after folding is skipped.
                    if (words.Length == 0 || words[0].Length == 0 || words.Any(w => w.Length == 0)) continue;
                    // A one-word alias that is a frequent word is skipped.
                    if (words.Length == 1 && FrequentWords.ContainsLowercase(words[0])) continue;

                    // The test runs on folded words, so an alias with a hyphen or digit can still
                    // count as Cyrillic.
                    var cyrillic = words.All(w => w.All(c => c >= '\u0400' && c <= '\u04FF'));
                    // Any Latin alias keeps text without Cyrillic from being returned early.
                    if (!cyrillic) Latin = true;
                    var head = Chars.First(words[0])!;
                    if (!ByFirst.TryGetValue(head, out var list)) ByFirst[head] = list = new();
                    list.Add(new Form(written, words, cyrillic));
                }
            }
            foreach (var key in ByFirst.Keys.ToList())
                ByFirst[key] = ByFirst[key].OrderByDescending(f => f.Words.Length).ThenByDescending(f => f.Words.Sum(w => Chars.Scalars(w).Length)).ToList();
        }

        private static bool Same(IReadOnlyDictionary<string, IReadOnlyList<string>> a, IReadOnlyDictionary<string, IReadOnlyList<string>> b) =>
            ReferenceEquals(a, b) || (a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var o) && kv.Value.SequenceEqual(o)));

        private static readonly object Gate = new();
        private static (IReadOnlyDictionary<string, IReadOnlyList<string>> Built, AliasIndex Index)? last;

        public static AliasIndex? Cached(IReadOnlyDictionary<string, IReadOnlyList<string>> aliases)
        {
            // One index is cached for all callers. The lock keeps the comparison and the swap
            // together.
            lock (Gate)
            {
                // An index with no usable aliases returns null so callers skip alias matching.
                if (last is { } previous && Same(previous.Built, aliases)) return previous.Index.ByFirst.Count == 0 ? null : previous.Index;
                var index = new AliasIndex(aliases);
                last = (aliases, index);
                return index.ByFirst.Count == 0 ? null : index;
            }
        }

        /// <summary>The longest alias that applies at the word: how many words it takes, the term,
        /// and whether it matched only with the last word's final consonant devoiced.</summary>
        public (int Length, string Term, bool Devoiced)? Match(List<Word> words, int i, int[] s, bool devoice)
        {
            var w = words[i];
            if (w.Literal || w.Protected || w.Folded.Length == 0 || !ByFirst.TryGetValue(Chars.First(w.Folded)!, out var forms)) return null;
            int run = 1;
            for (; run < 4 && i + run < words.Count && !words[i + run].Literal && !words[i + run].Protected && words[i + run].Start == words[i + run - 1].End + 1 && s[words[i + run - 1].End] == ' '; run++) { }
            foreach (var form in forms)
            {
                // Forms of up to four words are limited by the run. Longer forms are checked with
                // Fits.
                if (!(form.Words.Length <= run || (form.Words.Length > 4 && Fits(form, words, i, s)))) continue;
                int len = form.Words.Length;
                bool prefix = true;
                for (int k = 0; k < len - 1; k++)
                    if (words[i + k].Folded != form.Words[k]) { prefix = false; break; }
                if (!prefix) continue;
                var last = words[i + len - 1];
                var expected = form.Words[len - 1];
                if (last.Folded == expected) return (len, form.Term, false);
                if (!form.Cyrillic || !last.Cyrillic) continue;
                // A word that is not a candidate counts as common.
                var common = last.Candidate ? last.OwnCommon : true;
                // An alias ending in a vowel also matches its stem without that vowel.
                var ella = expected.Length > 0 && "аяоеиыуюэ".Contains(expected[expected.Length - 1]);
                foreach (var stem in Stems(last.Folded))
                {
                    // Stems of four letters or fewer are not used for common words.
                    if (stem.Length <= 4 && common) continue;
                    // "джиру" yields the stem "джир", which matches the alias "джира".
                    if (stem == expected || (ella && stem.Length >= 3 && stem == expected[..^1])) return (len, form.Term, false);
                }
                // Devoicing applies only to uncommon candidate words of at most seven letters.
                if (!(devoice & last.Candidate) || last.Russian || last.Folded.Length > 7 || last.Folded.Length == 0) continue;
                if (VoicingPartner.TryGetValue(last.Folded[last.Folded.Length - 1], out var unvoiced) && last.Folded[..^1] + unvoiced == expected) return (len, form.Term, true);
            }
            return null;
        }

        /// <summary>Whether the words from i on are adjacent, space-separated and plain enough to hold the whole form.</summary>
        private static bool Fits(Form form, List<Word> words, int i, int[] s)
        {
            int len = form.Words.Length;
            if (i + len > words.Count) return false;
            for (int k = i + 1; k < i + len; k++)
            {
                var w = words[k];
                // Every later word must start one space after the previous word's end and be
                // neither literal nor protected.
                if (w.Literal || w.Protected || w.Start != words[k - 1].End + 1 || s[words[k - 1].End] != ' ') return false;
            }
            return true;
        }
    }

    private sealed partial class Lexicon
    {
        public bool IsEmpty => terms.Count == 0;

        private readonly List<(string Canonical, bool Caps, int Letters)> terms = new();
        private readonly List<(int Index, Reading R)> readings = new();
        /// <summary>Reading indices by the first sound they can start with.</summary>
        private readonly Dictionary<char, List<int>> byFirst = new();
        /// <summary>
        /// The longest any reading starting with each sound can spell out.
        /// </summary>
        private readonly Dictionary<char, int> longest = new();

        /// <summary>The lowercased spellings of the terms.</summary>
        public readonly HashSet<string> Spellings = new();

        /// <param name="skipping">Lowercased spellings that are left out.</param>
        public Lexicon(IEnumerable<string> list, IReadOnlySet<string>? skipping = null)
        {
            foreach (var raw in list)
            {
                var spelled = Chars.Trim(raw);
                var folded = Chars.Lower(spelled);
                if (skipping is not null && skipping.Contains(folded)) continue;
                // The first of several spellings differing only in case is kept. A skipped term
                // still stays in Spellings.
                if (!Spellings.Add(folded)) continue;
                var rs = Readings(spelled);
                if (rs is null) continue;
                var letters = Chars.Of(spelled).Where(Chars.IsLetter).ToList();
                // Caps marks terms with at least two letters, all uppercase.
                terms.Add((spelled, letters.Count >= 2 && letters.All(Chars.IsUpper), letters.Count));
                foreach (var r in rs)
                {
                    foreach (var c in r.Firsts)
                    {
                        if (!byFirst.TryGetValue(c, out var list1)) byFirst[c] = list1 = new();
                        list1.Add(readings.Count);
                        // longest records the greatest MaxLength of any reading that can start
                        // with the sound.
                        longest[c] = Math.Max(longest.GetValueOrDefault(c), r.MaxLength);
                    }
                    readings.Add((terms.Count - 1, r));
                }
            }
        }
    }

    private sealed class Reading
    {
        public readonly Slot[] Slots;
        /// <summary>
        /// Where a final run of vowel slots begins, for terms ending in a vowel; the slot count otherwise.
        /// </summary>
        public readonly int Tail;
        /// <summary>The shortest the slots before Tail spell out.</summary>
        public readonly int StemMinLength;
        /// <summary>
        /// The shortest and longest the reading spells out.
        /// </summary>
        public readonly int MinLength, MaxLength;
        public readonly HashSet<char> Firsts = new();

        public Reading(List<Slot> slots, bool vowelEnd)
        {
            Slots = slots.ToArray();
            MinLength = Slots.Sum(s => s.Alts.Length == 0 ? 0 : s.Alts.Min(a => a.Length));
            MaxLength = Slots.Sum(s => s.Alts.Length == 0 ? 0 : s.Alts.Max(a => a.Length));
            // For a vowel ending, Tail is one past the last consonant slot that cannot be empty.
            // For "Java" Tail is 3, so the stem key "jav" of "джавы" matches.
            Tail = vowelEnd ? Array.FindLastIndex(Slots, s => !s.Vowel && !s.HasEmpty) + 1 : Slots.Length;
            StemMinLength = Slots.Take(Tail).Sum(s => s.Alts.Length == 0 ? 0 : s.Alts.Min(a => a.Length));
            foreach (var s in Slots)
            {
                foreach (var a in s.Alts) if (a.Length > 0) Firsts.Add(a[0]);
                // Later slots add first sounds only while every slot before them can be empty.
                if (!s.HasEmpty) break;
            }
        }
    }

    private sealed class Slot
    {
        public readonly string[] Alts;
        public readonly bool Vowel;
        /// <summary>The cost of leaving the slot out: 1 per vowel and 3 per consonant of its cheapest alternative.</summary>
        public readonly int DropCost;
        public readonly bool HasEmpty;
        public Slot(IEnumerable<string> alts)
        {
            Alts = alts.ToArray();
            // An empty alternative counts as vowel, so a slot with only vowels and an empty
            // reading is Vowel.
            Vowel = Alts.All(a => a.All(IsVowel));
            // An empty alternative makes the slot free to drop.
            DropCost = Alts.Length == 0 ? 0 : Alts.Min(a => a.Sum(b => IsVowel(b) ? 1 : 3));
            HasEmpty = Alts.Any(a => a.Length == 0);
        }
    }

    /// <summary>
    /// Term marks a plain phonetic match and is the one kind not tallied.
    /// </summary>
    private enum Kind { Term, Alias, Devoice, DevoiceStarter, AndWindow }
}
