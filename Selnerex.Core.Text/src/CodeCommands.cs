/*
 * Rewrites dictated text and picks code names out of it. Apply scans the text into tokens that
 * carry string offsets, then tries a spoken case command (such as "camel case user name") and,
 * failing that, a file command (a marker like "at" plus a spoken filename) at each token. It
 * copies the text between hits unchanged. The directory listing for file commands is fetched
 * lazily, at most once per call. FileNames, Identifiers and Backticked reuse the same recognizers
 * (SplitFileName, IsIdentifier) on prose, and Backticked shares one lazily built product-name set
 * across calls.
 */
namespace Selnerex.Core.Text;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public static partial class CodeCommands
{
    /// The most words a case command wraps.
    public const int MaxWords = 5;
    /// <summary>
    /// Caps the file command's word-by-word path: at most six tokens after the marker, counting the
    /// name words, the dot word and the extension word.
    /// </summary>
    private const int MaxFileWords = 6;

    /// <summary>
    /// RawValue maps File, and any other value outside the four case kinds, to "file".
    /// </summary>
    public enum Kind { Camel, Snake, Pascal, Kebab, File }

    public static string RawValue(this Kind kind) => kind switch
    {
        Kind.Camel => "camel",
        Kind.Snake => "snake",
        Kind.Pascal => "pascal",
        Kind.Kebab => "kebab",
        _ => "file",
    };

    /// <summary>
    /// Keys are lowercase. The two-word form matches a token's Key against them. The one-word form
    /// strips a case word off the JoinedKey, so "camel-case" and "camelcase" both reach "camel".
    /// </summary>
    private static readonly Dictionary<string, Kind> CaseHeads = new()
    {
        ["camel"] = Kind.Camel, ["кэмел"] = Kind.Camel, ["кемел"] = Kind.Camel, ["камел"] = Kind.Camel,
        ["кэмэл"] = Kind.Camel, ["кемэл"] = Kind.Camel,
        ["snake"] = Kind.Snake, ["снейк"] = Kind.Snake, ["снэйк"] = Kind.Snake, ["снек"] = Kind.Snake,
        ["снэк"] = Kind.Snake, ["снейкс"] = Kind.Snake,
        ["pascal"] = Kind.Pascal, ["паскаль"] = Kind.Pascal, ["паскал"] = Kind.Pascal,
        ["kebab"] = Kind.Kebab, ["кебаб"] = Kind.Kebab, ["кэбаб"] = Kind.Kebab,
    };

    /// <summary>
    /// Matched exactly as the second word of a two-word command, but as a suffix in Apply's
    /// prefilter and in OneWordCommand.
    /// </summary>
    private static readonly string[] CaseWords = ["case", "кейс", "кэйс", "кейз"];

    /// <summary>
    /// Any of these ends the words a case command collects: in "camel case user name and more",
    /// collection stops at "and".
    /// </summary>
    private static readonly HashSet<string> StopWords =
    [
        "and", "or", "but", "then", "so", "to", "in", "on", "at", "for", "with", "from", "into",
        "of", "the", "a", "an", "please", "is", "are", "was", "be", "as", "by", "it", "this",
        "that", "here", "there", "now", "than", "instead", "everywhere", "only", "too", "also"
    ];

    /// <summary>
    /// "at" is also a stop word, so it can never be collected into a case identifier.
    /// </summary>
    private static readonly HashSet<string> FileMarkers = ["at", "собака", "эт"];
    private static readonly HashSet<string> DotWords = ["dot", "точка"];
    /// <summary>
    /// Consulted by ExtensionWord before its plain-ASCII fallback. Spoken names here map to written
    /// extensions.
    /// </summary>
    private static readonly Dictionary<string, string> SpokenExtensions = new()
    {
        ["свифт"] = "swift", ["джейсон"] = "json", ["джсон"] = "json", ["мд"] = "md", ["тс"] = "ts", ["тсх"] = "tsx",
        ["джс"] = "js", ["пай"] = "py", ["ямл"] = "yaml", ["ру"] = "rb", ["го"] = "go", ["html"] = "html",
        ["хтмл"] = "html", ["цсс"] = "css", ["ксс"] = "css", ["иксемель"] = "xml", ["тхт"] = "txt",
    };


    /// <summary>
    /// SplitFileName checks the lowercased extension against this set. A file command can therefore
    /// only resolve to a listed file whose extension appears here.
    /// </summary>
    public static readonly HashSet<string> FileExtensions = FlowText.W(
        "swift m mm h hpp hh c cc cpp cxx cs java kt kts scala groovy gradle go rs rb py pyi ipynb js jsx mjs cjs ts tsx\n"
        + "vue svelte astro php pl lua dart ex exs erl hrl hs ml mli clj cljs elm r jl zig nim sql graphql gql proto\n"
        + "html htm css scss sass less json jsonc json5 yaml yml toml ini cfg conf xml plist strings xcstrings storyboard xib\n"
        + "md mdx rst txt csv tsv lock env sh bash zsh fish ps1 bat make mk cmake dockerfile tf tfvars hcl nix");


    // MARK: - Commands

    public sealed record Result(string Text, IReadOnlyList<Kind> Applied);

    /// <summary>
    /// End is the index of the last token the command consumed. Replacement stands in for the text
    /// from the first token's Lo to that token's Hi.
    /// </summary>
    private readonly record struct Hit(int End, string Replacement, Kind Kind);

    /// <summary>
    /// Lo and Hi span the whole whitespace-delimited token, while CoreLo and CoreHi span it without
    /// Lead and Trail; all four are string offsets. Key is the lowercased core, and JoinedKey is
    /// Key with hyphens removed.
    /// </summary>
    private readonly record struct Token(
        int Lo, int Hi, int CoreLo, int CoreHi, string Lead, string Core, string Trail, string Key, string JoinedKey)
    {
        private static readonly HashSet<string> Leading = ["(", "[", "{", "«", "“", "„", "\"", "'", "‘"];
        private static readonly HashSet<string> Trailing =
            [")", "]", "}", "»", "”", "“", "\"", "'", "’", ".", ",", "!", "?", ":", ";", "…"];

        /// Splits on whitespace; opening brackets and quotes go to `Lead`, closing ones and
        /// punctuation to `Trail`.
        public static List<Token> Scan(string text)
        {
            var tokens = new List<Token>();
            // Elements of chars are strings compared against the string sets below. bounds maps an
            // element index to its string offset, and needs an entry at chars.Length, since end
            // can reach it.
            var chars = Chars.Of(text);
            var bounds = Chars.Bounds(text);
            var i = 0;
            while (i < chars.Length)
            {
                if (Chars.IsWhitespace(chars[i]))
                {
                    i++;
                    continue;
                }

                var end = i;
                while (end < chars.Length && !Chars.IsWhitespace(chars[end])) end++;

                var lo = i;
                var hi = end;
                while (lo < hi && Leading.Contains(chars[lo])) lo++;
                while (hi > lo && Trailing.Contains(chars[hi - 1])) hi--;

                var core = text[bounds[lo]..bounds[hi]];
                var key = Chars.Lower(core);
                tokens.Add(new Token(
                    bounds[i], bounds[end], bounds[lo], bounds[hi],
                    text[bounds[i]..bounds[lo]], core, text[bounds[hi]..bounds[end]],
                    key, key.Replace("-", "")));
                i = end;
            }
            return tokens;
        }
    }

    /// `files` lists the files in the directory the cursor sits in, and is only invoked when a
    /// `@` command actually fires — reading a directory is not free, and the answer is needed for
    /// exactly one request out of many. Returning nothing is safe: the command yields no
    /// `@<file>` token rather than guessing what the file is called.
    public static Result Apply(string text, Func<IReadOnlyList<string>> files)
    {
        IReadOnlyList<string>? visible = null;
        // Caches the listing so the directory is read at most once, however many file commands
        // fire.
        IReadOnlyList<string> Files() => visible ??= files();

        var tokens = Token.Scan(text);

        // Skip the token surgery when no word can start a command.
        if (!tokens.Any(t => CaseHeads.ContainsKey(t.JoinedKey)
            || CaseWords.Any(w => t.Key.EndsWith(w, StringComparison.Ordinal)) || FileMarkers.Contains(t.Key)))
        {
            return new Result(text, []);
        }

        var output = new StringBuilder();
        var copied = 0; // everything up to here has been written
        var applied = new List<Kind>();
        var commands = 0;

        for (var i = 0; i < tokens.Count; i++)
        {
            var hit = CaseCommand(tokens, i) ?? FileCommand(tokens, i, Files);
            if (hit is null) continue;

            // The gap includes nothing of the command's first token: tokens[i].Lo is its outer
            // start, and the replacement restores its Lead itself.
            output.Append(text, copied, tokens[i].Lo - copied);
            output.Append(hit.Value.Replacement);
            // Skips past the last consumed token, including its Trail, which CaseCommand and
            // FileCommand have already appended to the replacement.
            copied = tokens[hit.Value.End].Hi;

            applied.Add(hit.Value.Kind);
            commands++;
            i = hit.Value.End; // a command owns the words it consumed
        }

        // Returning the original string here avoids rebuilding identical text.
        if (applied.Count == 0) return new Result(text, []);
        output.Append(text, copied, text.Length - copied);

        var result = output.ToString();

        // With one command in the message and no whitespace left, a trailing full stop is the
        // user's own, not part of the identifier.
        if (commands == 1 && result.EndsWith('.') && !result.EndsWith("..", StringComparison.Ordinal)
            && !Chars.Of(result[..^1]).Any(Chars.IsWhitespace))
        {
            // For example, "camel case user name." becomes "userName." and then "userName". An
            // ellipsis ("..") is left alone.
            result = result[..^1];
        }

        return new Result(result, applied);
    }

    private static Hit? CaseCommand(List<Token> t, int i)
    {
        Kind kind;
        int last;
        // Two-word form: the head has no trailing punctuation, and the next token has no Lead and
        // is exactly a case word, as in "snake case".
        if (t[i].Trail.Length == 0 && CaseHeads.TryGetValue(t[i].Key, out var k) && i + 1 < t.Count
            && t[i + 1].Lead.Length == 0 && CaseWords.Contains(t[i + 1].Key))
        {
            kind = k;
            last = i + 1;
        }
        else if ((t[i].JoinedKey is var joined && OneWordCommand(joined) is { } one))
        {
            kind = one;
            last = i;
        }
        else return null;

        // The command has to end the clause. `кейс камэл, newest first.` is a sentence about
        // camelCase; folding `newest first` into the identifier across a comma is not wrapping
        // the command, it is guessing.
        if (t[last].Trail is not ("" or ":" or ",")) return null;

        var parts = new List<string>();
        var end = last;
        // The condition j - last <= MaxWords admits at most five words after the command. Each
        // must have no Lead, be a Latin word and not be a stop word.
        for (var j = last + 1; j < t.Count && j - last <= MaxWords; j++)
        {
            var word = t[j];
            if (word.Lead.Length != 0 || !IsLatinWord(word.Core) || StopWords.Contains(word.Key)) break;
            if (parts.Count > 0 && SpokenCommandAt(t, j)) break; // `camel case user name case snake path`
            if (parts.Count == 0 && !Chars.IsLetter(Chars.First(word.Core))) break; // `camel case 5 name`
            parts.AddRange(SplitParts(word.Core));
            end = j;
            // A word with trailing punctuation is the last one taken. Its Trail survives because
            // the Hit appends t[end].Trail.
            if (word.Trail.Length != 0) break;
        }
        // A single part is refused: "camel case user" yields nothing. "camel case userName" still
        // works, because SplitParts splits it into two parts.
        if (parts.Count < 2) return null;

        return new Hit(end, t[i].Lead + Join(parts, kind) + t[end].Trail, kind);
    }

    /// <summary>
    /// Grows a prefix of up to three keys from j and asks FlowRules.IsSpokenCommand about each. It
    /// stops after a token that carries trailing punctuation, so a command is never matched across
    /// a clause break.
    /// </summary>
    private static bool SpokenCommandAt(List<Token> t, int j)
    {
        var words = new List<string>();
        for (var k = j; k < Math.Min(j + 3, t.Count); k++)
        {
            words.Add(t[k].Key);
            if (FlowRules.IsSpokenCommand(words)) return true;
            if (t[k].Trail.Length != 0) break;
        }
        return false;
    }

    /// <summary>
    /// For "snakecase", the suffix "case" leaves "snake", which maps to Snake. Case words are tried
    /// in array order, and the first one whose prefix is a head wins.
    /// </summary>
    private static Kind? OneWordCommand(string joined)
    {
        foreach (var head in CaseWords)
        {
            if (joined.EndsWith(head, StringComparison.Ordinal)
                && CaseHeads.TryGetValue(joined[..^head.Length], out var kind)) return kind;
        }
        return null;
    }

    private static Hit? FileCommand(List<Token> t, int i, Func<IReadOnlyList<string>> files)
    {
        var first = i + 1;
        // "at sign" counts as a two-token marker when neither word carries trailing punctuation;
        // the name then starts after "sign".
        if (t[i].Key == "at" && t[i].Trail.Length == 0 && i + 1 < t.Count
                && t[i + 1].Key == "sign" && t[i + 1].Trail.Length == 0)
        {
            first = i + 2;
        }
        else if (!FileMarkers.Contains(t[i].Key) || t[i].Trail.Length != 0) return null;

        if (first >= t.Count || t[first].Lead.Length != 0) return null;

        // One token, name and extension already joined.
        if (SplitFileName(t[first].Core) is { } split)
        {
            // A whole-token name such as "UserProfile.swift" is matched through Letters, giving
            // "userprofile". The Hit ends on that one token.
            var actual = UniqueFile(Letters(split.Name), split.Ext, files());
            return actual is null ? null : new Hit(first, t[i].Lead + "@" + actual + t[first].Trail, Kind.File);
        }

        // Otherwise: words up to the extension. `dot` is a hard boundary.
        var id = new StringBuilder();
        for (var j = first; j < t.Count && j - first < MaxFileWords; j++)
        {
            if (t[j].Lead.Length != 0) return null;
            // A dot word counts only after at least one name word and with a following token. When
            // no unique file matches, the scan goes on, and the extension token is then read as
            // one more name word.
            if (DotWords.Contains(t[j].Key) && t[j].Trail.Length == 0 && id.Length > 0 && j + 1 < t.Count)
            {
                if (t[j + 1].Lead.Length != 0) return null;
                var ext = ExtensionWord(t[j + 1].Key);
                if (ext is not null && UniqueFile(id.ToString(), ext, files()) is { } realFile)
                {
                    return new Hit(j + 1, t[i].Lead + "@" + realFile + t[j + 1].Trail, Kind.File);
                }
            }
            else if (t[j].Trail.Length == 0 || t[j].Trail == ",")
            {
                // Name words are reduced to lowercase letters and digits, so a trailing comma is
                // dropped: "user, profile dot swift" gives id "userprofile" and extension "swift".
                if (!IsLatinWord(t[j].Core)) return null;
                id.Append(Letters(t[j].Core));
            }
            else return null;
        }
        return null;
    }

    private static string? ExtensionWord(string key)
    {
        if (SpokenExtensions.TryGetValue(key, out var ext)) return ext;

        // The key is already lowercase from Scan. Anything 1 to 8 ASCII letters or digits passes
        // as written. It still has to match a listed file in UniqueFile.
        if (Chars.Count(key) is < 1 or > 8
            || !key.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')))
            return null;
        return key;
    }

    /// <summary>
    /// Matches by lowercased extension and by the name reduced through Letters. Two different files
    /// that both match make the result null: "user_profile.swift" and "UserProfile.swift" both
    /// reduce to "userprofile". A repeated entry of the same file is not counted as a conflict.
    /// </summary>
    private static string? UniqueFile(string nameKey, string ext, IReadOnlyList<string> files)
    {
        if (nameKey.Length == 0) return null;

        string? found = null;
        foreach (var file in files)
        {
            if (SplitFileName(file) is { } split
                && Chars.Lower(split.Ext) == Chars.Lower(ext) && Letters(split.Name) == nameKey)
            {
                if (found is not null && found != file) return null;
                found = file;
            }
        }
        return found;
    }

    // MARK: - Words

    private static bool IsAsciiLetterOrDigit(char c)
        => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9');

    /// All-ASCII, so `Count == Length` and plain `Length` is safe here.
    internal static bool IsLatinWord(string s)
    {
        // Both ends must be ASCII letters or digits. The loop then allows single "-" or "_"
        // separators: "user_name" passes, while "user__name" and "user-" fail.
        if (s.Length == 0 || !IsAsciiLetterOrDigit(s[0]) || !IsAsciiLetterOrDigit(s[^1])) return false;
        var joined = false;
        foreach (var c in s)
        {
            if (c is '-' or '_') { if (joined) return false; joined = true; }
            else if (IsAsciiLetterOrDigit(c)) joined = false;
            else return false;
        }
        return true;
    }

    /// <summary>
    /// Splits on "_" and "-", then at case humps. A break falls before an uppercase letter that
    /// follows a lowercase letter or a digit, so "v2Name" gives "v2" and "Name". A break also falls
    /// before the last capital of a run that is followed by a lowercase letter, so "HTTPServer"
    /// gives "HTTP" and "Server".
    /// </summary>
    internal static List<string> SplitParts(string word)
    {
        var result = new List<string>();
        foreach (var segment in word.Split('_', '-').Where(p => p.Length > 0))
        {
            var s = Chars.Of(segment);
            var part = new StringBuilder();
            string? prev = null;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (prev is not null && Chars.IsUpper(c)
                    && ((Chars.IsLower(prev) || Chars.IsNumber(prev))
                        || (Chars.IsUpper(prev) && i + 1 < s.Length && Chars.IsLower(s[i + 1]))))
                {
                    result.Add(part.ToString());
                    part.Clear();
                }
                part.Append(c);
                prev = c;
            }
            if (part.Length > 0) result.Add(part.ToString());
        }
        return result;
    }

    /// <summary>
    /// Two or more elements, all uppercase letters or digits, with at least one letter: "ID" and
    /// "HTTP2" qualify, "A" does not.
    /// </summary>
    internal static bool IsInitialism(string p) => Chars.Count(p) >= 2
        && Chars.Of(p).All(c => Chars.IsUpper(c) || Chars.IsNumber(c))
        && Chars.Of(p).Any(Chars.IsLetter);

    /// <summary>
    /// Initialisms keep their case. Anything else gets its first element uppercased and the rest
    /// lowercased, so "nAME" becomes "Name".
    /// </summary>
    internal static string TitleCased(string p) => IsInitialism(p) ? p : Chars.Upper(Chars.Prefix(p, 1)) + Chars.Lower(Chars.DropFirst(p, 1));

    /// <summary>
    /// For ["user","ID"]: Camel gives "userID", Pascal "UserID", Snake "user_id", and the default
    /// (kebab) "user-id".
    /// </summary>
    internal static string Join(List<string> parts, Kind kind) => kind switch
    {
        Kind.Camel => string.Concat(parts.Select((p, n) => n == 0 ? Chars.Lower(p) : TitleCased(p))),
        Kind.Pascal => string.Concat(parts.Select(TitleCased)),
        Kind.Snake => string.Join("_", parts.Select(Chars.Lower)),
        _ => string.Join("-", parts.Select(Chars.Lower)),
    };

    // MARK: - Recognition

    public static bool IsIdentifier(string s)
    {
        var length = Chars.Count(s);
        // Filenames pass straight through the length check. Other strings must start with an ASCII
        // letter and contain only ASCII letters, digits and "_".
        if (length is < 3 or > 64) return false;
        if (IsFileName(s)) return true;

        if (s[0] is >= 'a' and <= 'z' || s[0] is >= 'A' and <= 'Z') { }
        else return false;

        if (!s.All(c => IsAsciiLetterOrDigit(c) || c == '_')) return false;

        if (s.Contains('_'))
        {
            var parts = s.Split('_');
            // Every segment must be non-empty, and at least two must hold a letter: "user_name"
            // passes, but "a_1" and "user__name" fail.
            return parts.Length >= 2 && parts.All(p => p.Length > 0) && parts.Count(p => p.Any(char.IsAsciiLetter)) >= 2;
        }

        var letters = s.Where(char.IsAsciiLetter).ToList();
        if (!letters.Any(char.IsAsciiLetterLower) || !letters.Any(char.IsAsciiLetterUpper)) return false;
        // Without underscores, both letter cases must appear. A lowercase start then suffices
        // ("userName"). An uppercase start needs a lowercase-or-digit to uppercase step:
        // "HelloWorld" passes, while "Hello" and "USERs" fail.
        if (char.IsAsciiLetterLower(s[0])) return true;
        for (var i = 1; i < s.Length; i++)
        {
            if (char.IsAsciiLetterUpper(s[i]) && (char.IsAsciiLetterLower(s[i - 1]) || char.IsAsciiDigit(s[i - 1])))
                return true;
        }
        return false;
    }

    /// Requires a letter, digit or underscore at the start and no double dot: dictated prose like
    /// `300k was the number`, `go to .cobalt`, `up in April.press`, and a model echo `@x.@y`
    /// must never qualify.
    internal static (string Name, string Ext)? SplitFileName(string s)
    {
        var length = Chars.Count(s);
        if (length is < 3 or > 96) return null;
        // The last dot splits, so "a.test.ts" gives name "a.test" and extension "ts". A leading
        // dot, as in ".env", gives dot 0 and is refused. The extension is returned as written, not
        // lowercased.
        var dot = s.LastIndexOf('.');
        if (dot <= 0) return null;
        var name = s[..dot];
        var ext = s[(dot + 1)..];
        if (ext.Length == 0 || !FileExtensions.Contains(Chars.Lower(ext))) return null;
        var first = name[0];
        if (!IsAsciiLetterOrDigit(first) && first != '_') return null;
        if (!name.Any(char.IsAsciiLetter)) return null;
        if (!name.All(c => IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) return null;
        if (name.EndsWith('.') || name.Contains("..")) return null;
        return (name, ext);
    }

    /// A name with a known extension, as SplitFileName accepts it: `UserProfile.swift`.
    internal static bool IsFileName(string s) => SplitFileName(s) is not null;

    /// Lowercased, keeping only ASCII letters and digits.
    internal static string Letters(string s) => new(Chars.Lower(s).Where(IsAsciiLetterOrDigit).ToArray());

    /// Filenames in the message, deduplicated, at most `limit`.
    public static List<string> FileNames(string text, int limit = 32)
    {
        var seen = new HashSet<string>();
        var names = new List<string>();
        foreach (var piece in Pieces(text))
        {
            if (names.Count >= limit) break;
            // Deduplication is exact and case-sensitive, and the limit counts kept names, not
            // pieces scanned.
            if (IsFileName(piece) && seen.Add(piece)) names.Add(piece);
        }
        return names;
    }

    /// Code identifiers in the message, deduplicated, at most `limit`.
    public static List<string> Identifiers(string text, int limit = 64)
    {
        var seen = new HashSet<string>();
        var found = new List<string>();
        foreach (var piece in Pieces(text))
        {
            if (found.Count >= limit) break;
            // Filenames stay whole, because IsIdentifier accepts them. Other pieces are split on
            // dots, so "self.userName" yields "self" (rejected) and "userName".
            List<string> candidates = IsFileName(piece)
                ? [piece]
                : piece.Split('.').Where(p => p.Length > 0).ToList();
            foreach (var rawCandidate in candidates)
            {
                if (found.Count >= limit) break;
                // Leading underscores and dashes are trimmed before the check and before
                // deduplication, so "_count" and "count" are counted once.
                var candidate = rawCandidate.TrimStart('_', '-');
                if (IsIdentifier(candidate) && seen.Add(candidate)) found.Add(candidate);
            }
        }
        return found;
    }

    /// Candidates for identifiers and filenames: runs of ASCII letters, digits, `.`, `-` and `_`,
    /// with edge dots and dashes trimmed. Elements are never empty.
    internal static List<string> Pieces(string text)
    {
        int? start = null;
        var result = new List<string>();

        void Close(int end)
        {
            if (start is not { } s) return;
            // Edge dots and dashes go, but underscores stay: "end." gives "end" and "--flag" gives
            // "flag".
            var word = text[s..end].Trim('.', '-');
            if (word.Length > 0) result.Add(word);
            start = null;
        }

        var bounds = Chars.Bounds(text);
        var chars = Chars.Of(text);
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Only single-unit elements can extend a run. start records the string offset of the
            // first element of the run.
            if (c.Length == 1 && (IsAsciiLetterOrDigit(c[0]) || c is "." or "-" or "_"))
                start ??= bounds[i];
            else
                Close(bounds[i]);
        }
        // Flushes a run that reaches the end of the text.
        Close(text.Length);
        return result;
    }

    /// <summary>
    /// Built from TermSpelling.Starter on first use and reused afterwards. Backticked skips any
    /// token in the set.
    /// </summary>
    private static HashSet<string> ProductNames
        => productNames ??= new HashSet<string>(TermSpelling.Starter);
    private static HashSet<string>? productNames;

    /// Backticks identifiers in code position. Text that already holds a backtick is returned
    /// untouched, so the pass cannot nest.
    public static string Backticked(string text, IReadOnlySet<string> identifiers)
    {
        if (identifiers.Count == 0 || text.Contains('`')) return text;
        var tokens = Token.Scan(text);
        var output = new StringBuilder();
        var copied = 0;
        var wrapped = false;
        foreach (var t in tokens)
        {
            // Of leading marks, only "(" is tolerated, so "(userName)" becomes "(`userName`)".
            if (t.Lead.Length != 0 && t.Lead != "(") continue;
            if (t.Core.StartsWith('@') || !identifiers.Contains(t.Core)
                || ProductNames.Contains(t.Core) || !IsIdentifier(t.Core)) continue;
            // Splicing at CoreLo and CoreHi keeps Lead and Trail outside the backticks:
            // "userName," becomes "`userName`,". Membership in identifiers is an exact,
            // case-sensitive check.
            output.Append(text, copied, t.CoreLo - copied);
            output.Append('`').Append(t.Core).Append('`');
            copied = t.CoreHi;
            wrapped = true;
        }
        if (!wrapped) return text;
        output.Append(text, copied, text.Length - copied);
        return output.ToString();
    }
}
