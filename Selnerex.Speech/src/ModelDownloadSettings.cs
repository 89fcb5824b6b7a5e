namespace Selnerex.Speech;

/// <summary>
/// How the model downloader is permitted to fetch: the number of parallel connections it
/// may open for one file. The environment is read only by <see cref="FromEnvironment"/>.
/// </summary>
internal sealed record ModelDownloadSettings(int Connections = ModelDownloadSettings.DefaultConnections)
{
    /// <summary>The number of parallel connections used when nothing else is requested.</summary>
    public const int DefaultConnections = 4;

    /// <summary>
    /// The most connections a download may use. A larger request falls back to the default.
    /// </summary>
    public const int MaxConnections = 8;

    /// <summary>
    /// Reads the requested connection count from the environment. An unset, non-numeric or
    /// out-of-range value means the default rather than a startup error.
    /// </summary>
    public static ModelDownloadSettings FromEnvironment()
    {
        string? requested = Environment.GetEnvironmentVariable("SDR_DL_CONNECTIONS");

        // One or two ASCII digits can only parse to 0 through 99, so int.Parse below cannot throw
        // or overflow.
        if (requested is { Length: > 0 and <= 2 } && requested.All(char.IsAsciiDigit))
        {
            int chosen = int.Parse(requested);

            // Zero, and anything from 9 to 99, fails this check and falls through to the default
            // of 4.
            if (chosen is >= 1 and <= MaxConnections)
            {
                return new ModelDownloadSettings(chosen);
            }
        }

        return new ModelDownloadSettings();
    }
}
