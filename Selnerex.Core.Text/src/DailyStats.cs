/*
 * Keeps dictation totals per local day in a list sorted by day key and capped at MaxDays, and
 * turns them into JSON and back. Record picks the day in a time zone, finds or inserts that day in
 * key order, then adds words, timed seconds, the app category, the hour, the detected language and
 * the fix counts. FixesOf compares the raw and cleaned text of a dictation, and Language counts
 * the words of each script. FromJson turns bad or missing fields into zero, and the constructor
 * drops invalid and duplicate keys and trims the list to the newest days.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Selnerex.Core.Text;

// Local totals per day, the unit the history is stored in, small and local.
//
// Everything needed is settled at the time of the dictation, the local
// day is chosen then, the category of the destination app, the mixed languages
// inside the text, and the hour of the day are all filed away at that moment, afterwards
// a breakdown simply adds them up.
public sealed class DailyStats
{
    /// <summary>
    /// Word totals per app category; Record adds each dictation's word count here, not a count of
    /// dictations.
    /// </summary>
    public sealed class Categories
    {
        public int Chat, Code, Email, Document, Other;

        public int this[AppCategory category]
        {
            get => category switch
            {
                AppCategory.Chat => Chat,
                AppCategory.Code => Code,
                AppCategory.Email => Email,
                AppCategory.Document => Document,
                _ => Other
            };
            // The setter mirrors the getter so that += through the indexer works, and any category
            // other than the four named ones lands in Other.
            set { switch (category) { case AppCategory.Chat: Chat = value; break; case AppCategory.Code: Code = value; break; case AppCategory.Email: Email = value; break; case AppCategory.Document: Document = value; break; default: Other = value; break; } }
        }

        /// <summary>
        /// A memberwise clone is a full copy because every field is an int.
        /// </summary>
        public Categories Copy() => (Categories)MemberwiseClone();
    }

    public sealed record Fixes(
        int Fillers = 0,
        int Corrections = 0,
        int Numbers = 0,
        int Lists = 0)
    {
        public int Total => Fillers + Corrections + Numbers + Lists;

        /// <summary>
        /// Adds field by field; Record uses it to build up a day's fixes one dictation at a time.
        /// </summary>
        public static Fixes operator +(Fixes a, Fixes b) =>
            new(a.Fillers + b.Fillers, a.Corrections + b.Corrections, a.Numbers + b.Numbers, a.Lists + b.Lists);
    }

    public sealed class Day
    {
        public string Key { get; }
        public int Dictations, Words;
        public Categories Categories = new();
        // The dictations that carried a duration, and the words of those, is what counts behind the measurement of the speed.
        public int TimedDictations, TimedWords;
        // The time dictated that day, in seconds of the recording.
        public double Seconds, LongestSeconds;
        /// <summary>
        /// Words per local hour of the day, indexed 0 to 23.
        /// </summary>
        public int[] Hours = new int[24];
        /// <summary>
        /// Dictations per language code, including the fallbacks "other", "cyrl" and "latn" that
        /// Language can return.
        /// </summary>
        public Dictionary<string, int> Languages = new();
        public int Mixed;
        public DailyStats.Fixes Fixes = new();

        public Day(string day) { Key = day; }

        /// <summary>
        /// Keys are written in alphabetical order and languages in ordinal order, so the same day
        /// always serializes to the same string.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["categories"] = new JsonObject { ["chat"] = Categories.Chat, ["code"] = Categories.Code, ["document"] = Categories.Document, ["email"] = Categories.Email, ["other"] = Categories.Other },
            ["day"] = Key,
            ["dictations"] = Dictations,
            ["fixes"] = new JsonObject { ["corrections"] = Fixes.Corrections, ["fillers"] = Fixes.Fillers, ["lists"] = Fixes.Lists, ["numbers"] = Fixes.Numbers },
            ["hours"] = new JsonArray(Hours.Select(h => (JsonNode)h).ToArray()),
            ["languages"] = new JsonObject(Languages.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            ["longestSeconds"] = LongestSeconds,
            ["mixed"] = Mixed,
            ["seconds"] = Seconds,
            ["timedDictations"] = TimedDictations,
            ["timedWords"] = TimedWords,
            ["words"] = Words
        };

        public static Day? FromJson(JsonNode? node)
        {
            // A node without a string "day" gives null, which DailyStats.FromJson filters out; the
            // key's format is checked later by the constructor.
            if (node is not JsonObject o || o["day"] is not JsonValue v || !v.TryGetValue<string>(out var key)) return null;
            var d = new Day(key) { Dictations = Num(o["dictations"]), Words = Num(o["words"]), TimedDictations = Num(o["timedDictations"]), TimedWords = Num(o["timedWords"]), Seconds = Secs(o["seconds"]), LongestSeconds = Secs(o["longestSeconds"]), Mixed = Num(o["mixed"]) };
            if (o["categories"] is JsonObject c) d.Categories = new() { Chat = Num(c["chat"]), Code = Num(c["code"]), Email = Num(c["email"]), Document = Num(c["document"]), Other = Num(c["other"]) };
            // The hours array is taken only if every element is a whole number, otherwise the
            // zeros stay. It is cut to 24 entries or padded with zeros, so [3,5] becomes 3, 5 and
            // then 22 zeros.
            if (o["hours"] is JsonArray hours && hours.All(x => x is JsonValue vh && vh.TryGetValue<double>(out var n) && n == Math.Floor(n)))
            {
                var hs = hours.Take(24).Select(Num).ToList();
                while (hs.Count < 24) hs.Add(0);
                d.Hours = hs.ToArray();
            }
            // Languages are all or nothing in the same way, and only counts above zero are kept.
            if (o["languages"] is JsonObject langs && langs.All(kv => kv.Value is JsonValue vv && vv.TryGetValue<double>(out var n) && n == Math.Floor(n)))
                foreach (var (lang, node2) in langs)
                    if ((node2 is JsonValue nv && nv.TryGetValue<double>(out var n) ? (int)n : 0) is var count && count > 0) d.Languages[lang] = count;
            if (o["fixes"] is JsonObject fx) d.Fixes = new(Num(fx["fillers"]), Num(fx["corrections"]), Num(fx["numbers"]), Num(fx["lists"]));
            return d;
        }

        /// <summary>
        /// Accepts finite whole numbers within the int range and raises negatives to 0. Strings,
        /// fractions such as 2.5, huge values and missing nodes all give 0.
        /// </summary>
        internal static int Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? Math.Max(0, (int)d) : 0;
        /// <summary>
        /// Any finite number is taken, and a negative one becomes 0.
        /// </summary>
        internal static double Secs(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? Math.Max(0, d) : 0;
    }

    public const int MaxDays = 4000;
    private static readonly Regex DayKeyPattern = new("^\\d{4}-\\d{2}-\\d{2}$", RegexOptions.CultureInvariant);
    private readonly List<Day> days;

    public IReadOnlyList<Day> Days => days;

    public DailyStats(IEnumerable<Day>? days = null)
    {
        var byKey = new Dictionary<string, Day>();
        // When two entries share a key, the later one replaces the earlier one, and keys that fail
        // IsDayKey are skipped.
        foreach (var d in days ?? Array.Empty<Day>()) if (IsDayKey(d.Key)) byKey[d.Key] = d;
        // Ordinal order of yyyy-MM-dd keys is also time order, so TakeLast keeps the newest
        // MaxDays days.
        this.days = byKey.Values.OrderBy(d => d.Key, StringComparer.Ordinal).TakeLast(MaxDays).ToList();
    }

    public JsonObject ToJson() => new()
    {
        ["days"] = new JsonArray(days.Select(d => (JsonNode)d.ToJson()).ToArray())
    };

    public string ReplyJson() => ToJson().ToJsonString();

    public static DailyStats FromJson(JsonNode? node)
    {
        // Only a wrong root throws; a single bad day inside the array is skipped instead.
        if (node is not JsonObject o || o["days"] is not JsonArray list) throw new JsonException("no days");
        return new DailyStats(list.Select(Day.FromJson).Where(d => d != null).Select(d => d!));
    }

    public void Record(StatsItem item, IReadOnlyList<string> languages, TimeZoneInfo? zone = null)
    {
        // Both the day key and the hour come from the time in this zone, which defaults to the
        // machine's local zone.
        var local = TimeZoneInfo.ConvertTime(item.Date, zone ?? TimeZoneInfo.Local);
        var key = DayKey(local);
        var index = days.FindLastIndex(d => d.Key == key);
        if (index < 0)
        {
            // Inserting before the first later key keeps the list sorted. With days A and C, a new
            // key B goes in at index 1, and a key later than every day is appended.
            var at = days.FindIndex(d => string.CompareOrdinal(d.Key, key) > 0);
            if (at < 0) at = days.Count;
            days.Insert(at, new Day(key));
            index = at;
        }
        var words = WordCount.Of(item.Clean);
        var day = days[index];
        day.Dictations++;
        day.Words += words;
        // Only finite positive durations count, so TimedWords and Seconds come from the same
        // dictations and can be divided for a speed.
        if (item.Seconds is double seconds && double.IsFinite(seconds) && seconds > 0)
        {
            day.TimedDictations++;
            day.TimedWords += words;
            day.Seconds += seconds;
            day.LongestSeconds = Math.Max(day.LongestSeconds, seconds);
        }
        day.Categories[AppCategories.Of(item.BundleID)] += words;
        var hour = local.Hour;
        if (hour >= 0 && hour < 24) day.Hours[hour] += words;
        var (language, mixed) = Language(item.Clean, languages);
        // Counts dictations here, one per item, while categories and hours count words.
        day.Languages[language] = day.Languages.GetValueOrDefault(language) + 1;
        if (mixed) day.Mixed++;
        // Dictations in Edit mode add no fixes.
        if (item.Mode != DictationMode.Edit) day.Fixes += FixesOf(item.Raw, item.Clean);
        // Trims from the front, the oldest end. When the list is full, a new day older than every
        // kept day is removed again right away.
        if (days.Count > MaxDays) days.RemoveRange(0, days.Count - MaxDays);
    }

    /// <summary>
    /// The invariant culture keeps the key in Gregorian form with ASCII digits whatever the current
    /// culture is.
    /// </summary>
    public static string DayKey(DateTimeOffset local) => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The length and ASCII checks matter because \d in .NET also matches digits from other
    /// scripts.
    /// </summary>
    internal static bool IsDayKey(string s) => s.Length == 10 && s.All(c => c < 128) && DayKeyPattern.IsMatch(s);

    /// <summary>
    /// Base language codes that ScriptLanguages maps to the Cyrillic script.
    /// </summary>
    public static readonly HashSet<string> CyrillicLanguages = new()
    {
        "ru", "uk", "be", "bg", "sr", "mk", "kk", "ky", "tg", "mn", "tt", "ba"
    };
    public static readonly HashSet<string> LatinLanguages = new()
    {
        "en", "de", "fr", "es", "it", "pt", "pl", "nl", "sv", "tr", "ca", "fi", "cs", "ro", "da", "hu", "no", "nb", "nn", "hr", "sk", "sl", "lt", "lv", "et", "id", "ms", "vi", "tl", "sw", "af", "eu", "gl", "is", "cy", "sq", "az", "uz", "tk", "mt", "lb", "ga", "br", "oc", "la", "mi", "haw", "ln", "ha", "yo", "so", "sn", "jw", "su", "ht", "fo", "mg", "bs"
    };

    private enum PhraseKind { Filler, Marker }

    /// <summary>
    /// Each marker is an array of words, compared with the lowercased keys of consecutive words.
    /// </summary>
    public static readonly string[][] CorrectionMarkers = new[]
    {
        new[] { "sorry", "i", "mean" }, new[] { "зачеркни", "это" }, new[] { "удали", "это" },
        new[] { "scratch", "that" }, new[] { "delete", "that" }, new[] { "or", "rather" },
        new[] { "no", "wait" }, new[] { "ой", "нет" }, new[] { "то", "есть" }, new[] { "i", "mean" },
        new[] { "зачеркни" }, new[] { "точнее" }, new[] { "вернее" }
    };

    /// <summary>
    /// Phrases that are also correction markers are removed, so each phrase is counted in only one
    /// bucket.
    /// </summary>
    internal static readonly string[][] FillerPhrases = FlowRules.FillerPhrases.Where(p => !CorrectionMarkers.Any(m => m.SequenceEqual(p))).ToArray();
    /// <summary>
    /// Grouped by first word and longest first, so "зачеркни это" is tried before "зачеркни" and
    /// counts once as the longer phrase.
    /// </summary>
    private static readonly Dictionary<string, (string[] phrase, PhraseKind kind)[]> PhrasesByFirst = FillerPhrases
        .Select(p => (phrase: p, kind: PhraseKind.Filler)).Concat(CorrectionMarkers.Select(p => (phrase: p, kind: PhraseKind.Marker)))
        .GroupBy(p => p.phrase[0]).ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.phrase.Length).ToArray());

    /// <summary>
    /// Counts digit groups as IcuScan.Runs finds them, with decimal scalars as members and comma,
    /// period and colon passed as the characters that may join them.
    /// </summary>
    private static int DigitGroups(string text) =>
        IcuScan.Runs(text, IcuScan.IsDecimalScalar, v => v is 44 /*,*/ or 46 /*.*/ or 58 /*:*/).Count;

    internal static List<string> Words(string text) => WordCount.Words(text);
    /// <summary>
    /// Folding ё into е lets both spellings match the same phrase.
    /// </summary>
    internal static string Key(string word) => Chars.Lower(word).Replace("ё", "е");
    /// <summary>
    /// Matches a line that begins with up to three digits and "." or ")", or with a dash or bullet,
    /// then blanks and a visible character.
    /// </summary>
    private static readonly Regex ListLine = new(
        @"^[ \t]*(?:\p{Nd}{1,3}[.)]|[-•*–])[ \t]+[^\t\n\f\r\p{Z}]", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only the number prefix; FixesOf strips it so that list numbering does not count as
    /// numbers.
    /// </summary>
    private static readonly Regex ListNumber = new(
        @"^[ \t]*\p{Nd}{1,3}[.)](?=[ \t])", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Every kind of line break becomes \n so that the Multiline ^ anchors at each one; \r\n is
    /// replaced first so it becomes one break, not two.
    /// </summary>
    private static string Lines(string s) => s
        .Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2028', '\n')
        .Replace('\u2029', '\n').Replace('\u0085', '\n').Replace('\u000B', '\n').Replace('\u000C', '\n');

    /// <summary>
    /// Walks the words left to right. At each word it tries the phrases that start with its key,
    /// longest first, counts a match under its space-joined text and jumps past it. So "scratch
    /// that now" counts "scratch that" once as a marker and goes on at "now". Words not used by any
    /// phrase are tested as hesitations.
    /// </summary>
    private static (Dictionary<string, int> Fillers, Dictionary<string, int> Markers, int Hesitations) PhraseCounts(string text)
    {
        var words = Words(text);
        var keys = words.Select(Key).ToList();
        var fillers = new Dictionary<string, int>();
        var markers = new Dictionary<string, int>();
        var hesitations = 0;
        for (var i = 0; i < keys.Count; i++)
        {
            if (PhrasesByFirst.TryGetValue(keys[i], out var starting))
            {
                var hit = false;
                foreach (var (phrase, kind) in starting)
                {
                    if (i + phrase.Length > keys.Count) continue;
                    var match = true;
                    for (var j = 0; j < phrase.Length; j++) if (keys[i + j] != phrase[j]) { match = false; break; }
                    if (!match) continue;
                    var written = string.Join(" ", phrase);
                    var bucket = kind == PhraseKind.Filler ? fillers : markers;
                    bucket[written] = bucket.GetValueOrDefault(written) + 1;
                    // Minus one because the loop's i++ steps over the phrase's last word.
                    i += phrase.Length - 1;
                    hit = true;
                    break;
                }
                if (hit) continue;
            }
            // The hesitation test gets the original word, not the folded key.
            if (FlowRules.IsHesitation(words[i])) hesitations++;
        }
        return (fillers, markers, hesitations);
    }

    public static Fixes FixesOf(string raw, string clean)
    {
        string Unnumbered(string s) => ListNumber.Replace(Lines(s), "");

        var rawPhrases = PhraseCounts(raw);
        var cleanPhrases = PhraseCounts(clean);
        int Surplus(Dictionary<string, int> rawCounts, Dictionary<string, int> cleanCounts)
        {
            var left = 0;
            // Each phrase is floored at zero on its own, so a phrase added in clean cannot cancel
            // one removed. Raw "scratch that" twice and clean once gives 1.
            foreach (var (key, amount) in rawCounts) left += Math.Max(0, amount - cleanCounts.GetValueOrDefault(key));
            return left;
        }
        var fillers = Surplus(rawPhrases.Fillers, cleanPhrases.Fillers) + Math.Max(0, rawPhrases.Hesitations - cleanPhrases.Hesitations);
        var markers = Surplus(rawPhrases.Markers, cleanPhrases.Markers);
        // List numbers are stripped first, so only digits that cleaning wrote in count. "three
        // apples" becoming "3 apples" gives 1.
        var numbers = Math.Max(0, DigitGroups(Unnumbered(clean)) - DigitGroups(Unnumbered(raw)));
        // Works as a flag: 1 when the clean text gains at least two list lines, otherwise 0.
        var lists = ListLine.Count(Lines(clean)) - ListLine.Count(Lines(raw)) >= 2 ? 1 : 0;
        return new Fixes(fillers, markers, numbers, lists);
    }

    public static (string? Cyrillic, string? Latin) ScriptLanguages(IReadOnlyList<string> languages)
    {
        // The base code is the lowercased part before the first '-', so "en-US" gives "en".
        var bases = languages.Select(l => Chars.Split(Chars.Lower(l), '-').FirstOrDefault() ?? "").ToList();
        var cyrillic = new HashSet<string>(bases.Where(CyrillicLanguages.Contains));
        var latin = new HashSet<string>(bases.Where(LatinLanguages.Contains));
        // A script gets a language only when exactly one listed base code uses it; "en" with "de"
        // leaves Latin null.
        return (cyrillic.Count == 1 ? cyrillic.First() : null, latin.Count == 1 ? latin.First() : null);
    }

    // The language a dictation ran in, with the scripts inside it counted, a mixed message still answers for one of its two tongues.
    public static (string Language, bool Mixed) Language(string text, IReadOnlyList<string> languages)
    {
        var cyrillic = 0;
        var latin = 0;
        foreach (var word in Words(text))
        {
            var hasCyrillic = false;
            var hasLatin = false;
            foreach (var rune in word.EnumerateRunes())
            {
                var value = rune.Value;
                if (!Chars.IsAlphabetic(value)) continue;
                // A word with any Cyrillic letter counts as Cyrillic even if it also holds Latin
                // ones. The Latin test covers everything up to U+024F, ASCII included, plus the
                // Latin Extended Additional block.
                if (value is >= 0x0400 and <= 0x052F) hasCyrillic = true;
                else if (value <= 0x024F || value is >= 0x1E00 and <= 0x1EFF) hasLatin = true;
            }
            if (hasCyrillic) cyrillic++;
            else if (hasLatin) latin++;
        }
        // Text with no word in either script gives "other" and is never mixed.
        if (cyrillic + latin == 0) return ("other", false);
        var scripts = ScriptLanguages(languages);
        // A tie goes to Cyrillic, and "cyrl" or "latn" stands in when the script has no single
        // language.
        var dominant = cyrillic >= latin ? scripts.Cyrillic ?? "cyrl" : scripts.Latin ?? "latn";
        var smaller = Math.Min(cyrillic, latin);
        var larger = Math.Max(cyrillic, latin);
        // Mixed when the smaller script has at least two words, or one word that is at least a
        // fifth of the larger. One against 5 is mixed, and one against 6 is not.
        return (dominant, smaller >= 2 || (smaller >= 1 && smaller * 5 >= larger));
    }
}
