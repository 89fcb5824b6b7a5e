using System.Text.RegularExpressions;

namespace Selnerex.Core.Text;

/// <summary>
/// Which local model hears the configured languages, and what each route decodes: GigaAM (model
/// "ru") for Russian alone, Parakeet ("en") for English alone, Whisper ("mix", or the full
/// model "full" where it is installed) for any other set of languages Whisper knows, and the
/// extended transducer ("extended") past Whisper's languages.
/// </summary>
public static class LocalSpeechRoutes
{
    /// <summary>The language codes a multilingual Whisper model decodes.</summary>
    private static readonly HashSet<string> WhisperCodes =
    [
        "en", "zh", "de", "es", "ru", "ko", "fr", "ja", "pt", "tr", "pl", "ca", "nl", "ar", "sv", "it",
        "id", "hi", "fi", "vi", "he", "uk", "el", "ms", "cs", "ro", "da", "hu", "ta", "no", "th", "ur",
        "hr", "bg", "lt", "la", "mi", "ml", "cy", "sk", "te", "fa", "lv", "bn", "sr", "az", "sl", "kn",
        "et", "mk", "br", "eu", "is", "hy", "ne", "mn", "bs", "kk", "sq", "sw", "gl", "mr", "pa", "si",
        "km", "sn", "yo", "so", "af", "oc", "ka", "be", "tg", "sd", "gu", "am", "yi", "lo", "uz", "fo",
        "ht", "ps", "tk", "nn", "mt", "sa", "lb", "my", "bo", "tl", "mg", "as", "tt", "haw", "ln", "ha",
        "ba", "jw", "su", "yue",
    ];

    /// <summary>A language as a bare lowercase code: "EN-us" gives "en".</summary>
    private static string Code(string language) => Chars.Lower(Chars.Trim(language)).Split('-', '_')[0];

    /// <summary>The configured languages as distinct bare codes, in their order.</summary>
    private static List<string> Codes(IReadOnlyList<string> languages) =>
        languages.Select(Code).Where(c => c.Length > 0).Distinct().ToList();

    /// <summary>The configured languages Whisper decodes, as bare codes in their order.</summary>
    public static IReadOnlyList<string> WhisperLanguages(IReadOnlyList<string> languages) =>
        Codes(languages).Where(WhisperCodes.Contains).ToList();

    /// <summary>
    /// The language of a recognised text: the decoder's language when it names one, else the
    /// text's own script when that language is configured. A Russian or English decode yields to
    /// the other of the two when the text is written in its script and it is configured.
    /// </summary>
    public static string? TextLanguage(string? decoded, string text, IReadOnlyList<string> languages)
    {
        var chosen = Codes(languages);
        var script = DictationLanguage.ScriptLanguage(text);
        var scriptFits = script is not null && chosen.Contains(script);
        var heard = decoded is null ? "" : Code(decoded);
        if (heard.Length == 0) return scriptFits ? script : null;
        return heard is "ru" or "en" && scriptFits ? script : heard;
    }

    /// <summary>The route of the model prepared for the configured languages.</summary>
    public static LocalSpeechRoute For(IReadOnlyList<string> languages)
    {
        var chosen = Codes(languages);
        if (chosen is ["ru"]) return LocalSpeechRoute.GigaAM;
        if (chosen is ["en"]) return LocalSpeechRoute.Parakeet;
        return chosen.All(WhisperCodes.Contains) ? LocalSpeechRoute.Whisper : LocalSpeechRoute.Extended;
    }

    /// <summary>Whether a Whisper model hears this route, with Whisper's own habits in its text.</summary>
    public static bool UsesWhisper(LocalSpeechRoute route) =>
        route is LocalSpeechRoute.Whisper or LocalSpeechRoute.FullWhisper;

    /// <summary>The engine's name for the log.</summary>
    public static string Engine(LocalSpeechRoute route) => route switch
    {
        LocalSpeechRoute.GigaAM => "GigaAM",
        LocalSpeechRoute.Parakeet => "Parakeet",
        LocalSpeechRoute.Whisper => "Whisper",
        LocalSpeechRoute.FullWhisper => "Whisper full",
        _ => "extended model",
    };

    /// <summary>The languages the route's engine is asked to decode.</summary>
    public static IReadOnlyList<string> DecodeLanguages(LocalSpeechRoute route, IReadOnlyList<string> languages) => route switch
    {
        LocalSpeechRoute.GigaAM => ["ru"],
        LocalSpeechRoute.Parakeet => ["en"],
        LocalSpeechRoute.Whisper or LocalSpeechRoute.FullWhisper => WhisperLanguages(languages),
        _ => Codes(languages),
    };

    /// <summary>
    /// The text with every whole occurrence of a user's word, in any case, written as the user
    /// wrote it: with "GitHub" saved, "github" becomes "GitHub". Longer words win over words
    /// inside them.
    /// </summary>
    public static string Spelled(string text, IReadOnlyList<string> words)
    {
        var spelling = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var word in words)
        {
            var trimmed = Chars.Trim(word);
            if (trimmed.Length > 0) spelling.TryAdd(trimmed, trimmed);
        }
        if (spelling.Count == 0 || text.Length == 0) return text;
        var alternatives = spelling.Keys.OrderByDescending(w => w.Length).Select(Regex.Escape);
        var pattern = @"(?<![\p{L}\p{N}])(?:" + string.Join("|", alternatives) + @")(?![\p{L}\p{N}])";
        return Regex.Replace(text, pattern, m => spelling.TryGetValue(m.Value, out var w) ? w : m.Value,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
