namespace Selnerex.Speech;

/// <summary>
/// Which local model serves which languages. "ru" and "en" are the single-language transducers,
/// "mix" (Whisper turbo) and "full" (Whisper large-v3) the Whisper models, and "extended" the
/// omnilingual model for languages Whisper does not know.
/// </summary>
public static class LocalSpeechRoute
{
    /// <summary>The language codes the multilingual Whisper vocabulary has a token for.</summary>
    public static readonly IReadOnlySet<string> WhisperCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "en", "zh", "de", "es", "ru", "ko", "fr", "ja", "pt", "tr", "pl", "ca", "nl", "ar", "sv", "it", "id",
        "hi", "fi", "vi", "he", "uk", "el", "ms", "cs", "ro", "da", "hu", "ta", "no", "th", "ur", "hr", "bg",
        "lt", "la", "mi", "ml", "cy", "sk", "te", "fa", "lv", "bn", "sr", "az", "sl", "kn", "et", "mk", "br",
        "eu", "is", "hy", "ne", "mn", "bs", "kk", "sq", "sw", "gl", "mr", "pa", "si", "km", "sn", "yo", "so",
        "af", "oc", "ka", "be", "tg", "sd", "gu", "am", "yi", "lo", "uz", "fo", "ht", "ps", "tk", "nn", "mt",
        "sa", "lb", "my", "bo", "tl", "mg", "as", "tt", "haw", "ln", "ha", "ba", "jw", "su", "yue",
    };

    public static bool UsesWhisper(string model) => model is "mix" or "full";

    /// <summary>
    /// The model for the chosen languages: the first of its candidates that is installed, else the
    /// one to prepare (the transducer for Russian or English alone, Whisper turbo for a mix,
    /// the omnilingual model past Whisper's languages); null when the speech service offers none.
    /// </summary>
    public static string? Resolve(IReadOnlyList<string> languages, ILocalSpeech speech)
    {
        var codes = languages.Select(l => l.Trim().ToLowerInvariant()).Distinct().ToList();
        (string[] installed, string prepared) = codes switch
        {
            ["ru"] => (new[] { "ru", "full", "mix" }, "ru"),
            ["en"] => (new[] { "en", "full", "mix" }, "en"),
            _ when codes.All(WhisperCodes.Contains) => (new[] { "full", "mix" }, "mix"),
            _ => (new[] { "extended" }, "extended"),
        };
        return installed.FirstOrDefault(m => speech.Supports(m) && speech.IsInstalled(m))
            ?? (speech.Supports(prepared) ? prepared : null);
    }
}
