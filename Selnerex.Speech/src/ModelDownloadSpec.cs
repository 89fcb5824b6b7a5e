namespace Selnerex.Speech;

/// <summary>
/// What one catalog entry's download needs: its key, its files in catalog order, their total,
/// where they are fetched from, and the repository and revision the URLs are built from.
/// </summary>
internal sealed record ModelDownloadSpec(
    string Model,
    IReadOnlyList<ModelFile> Files,
    long TotalBytes,
    IReadOnlyList<ModelSource> Sources,
    string Repo,
    string Revision)
{
    public static ModelDownloadSpec Of(SpeechModel model) => new(
        model.Key, model.Files, model.Files.Sum(f => f.Bytes), ModelSource.List(null), model.Repo, model.Commit);
}

/// <summary>
/// What a download run hands back: the stamp of every file it published, and the time spent on
/// the network and on checking the files.
/// </summary>
internal sealed class ModelDownloadResult
{
    public Dictionary<string, ModelMarker.Stamp> Stamps { get; } = [];
    public int NetworkMs { get; set; }
    public int VerifyMs { get; set; }
}

/// <summary>
/// A download that ended for good: Kind is "network" when files never arrived and "checksum"
/// when a file failed its check twice.
/// </summary>
public sealed class ModelDownloadException(string kind) : Exception($"model download failed ({kind})")
{
    public string Kind { get; } = kind;
}
