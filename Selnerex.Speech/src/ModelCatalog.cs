using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selnerex.Speech;

/// <summary>One file of a model: its name in the model folder, its size and its SHA-256 as lower-case hex.</summary>
public sealed record ModelFile(string Name, long Bytes, string Sha256);

/// <summary>
/// One downloadable model: its catalog key, the two-or-three-letter language its folder is named
/// after, the repository and commit its files are fetched from, and the files themselves.
/// </summary>
public sealed record SpeechModel(string Key, string Language, string Repo, string Commit, IReadOnlyList<ModelFile> Files)
{
    /// <summary>
    /// Unique per model even where two models share a repository commit: it keys the download in
    /// flight and the verified marker.
    /// </summary>
    public string Revision => $"{Key}@{Commit}";

    /// <summary>
    /// "&lt;language&gt;-&lt;eight hex&gt;", the hex taken from the key, repository and commit, so a new
    /// revision lands in a folder of its own.
    /// </summary>
    public string FolderName =>
        $"{Language}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Key}\n{Repo}\n{Commit}")))[..8].ToLowerInvariant()}";
}

/// <summary>
/// The models this build can download, and where they live under the models root.
/// </summary>
public sealed class ModelCatalog
{
    private readonly Dictionary<string, SpeechModel> models;

    internal ModelCatalog(string root, IEnumerable<SpeechModel> models)
    {
        Root = root;
        this.models = models.ToDictionary(m => m.Key, StringComparer.Ordinal);
    }

    /// <summary>Every key the shipped catalog names, offered or not.</summary>
    public static IReadOnlySet<string> Keys => Shipped.Value.Keys;

    public string Root { get; }

    public IReadOnlyDictionary<string, SpeechModel> Models => models;

    public SpeechModel? this[string key] => models.GetValueOrDefault(key);

    /// <summary>
    /// The catalog that ships with the app (catalog.json). An entry whose repository, commit or
    /// any file's size or checksum is not filled in is not offered.
    /// </summary>
    public static ModelCatalog Bundled(string? root) => new(
        root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selnerex", "Models"),
        Shipped.Value.Offered);

    public string DirectoryOf(SpeechModel model) => Path.Combine(Root, model.FolderName);

    /// <summary>Whether every file of the model is in its folder at its full size.</summary>
    public bool IsOnDisk(string key) => this[key] is { } model && model.Files.All(file =>
        new FileInfo(Path.Combine(DirectoryOf(model), file.Name)) is { Exists: true } info && info.Length == file.Bytes);

    public IEnumerable<LocalModel> Sizes() =>
        models.Values.Select(m => new LocalModel(m.Key, ModelStorage.Bytes(DirectoryOf(m)), IsOnDisk(m.Key)));

    private static readonly Lazy<(IReadOnlySet<string> Keys, List<SpeechModel> Offered)> Shipped = new(() =>
    {
        using var stream = typeof(ModelCatalog).Assembly.GetManifestResourceStream("Selnerex.Speech.catalog.json")!;
        var entries = JsonSerializer.Deserialize<List<Entry>>(stream) ?? [];
        var offered = entries
            .Where(e => e.Repo is { Length: > 0 } && e.Commit is { Length: > 0 }
                && e.Files.All(f => f.Bytes > 0 && f.Sha256 is { Length: 64 }))
            .Select(e => new SpeechModel(e.Key, e.Language, e.Repo!, e.Commit!,
                e.Files.Select(f => new ModelFile(f.Name, f.Bytes!.Value, f.Sha256!.ToLowerInvariant())).ToList()))
            .ToList();
        return (entries.Select(e => e.Key).ToHashSet(StringComparer.Ordinal), offered);
    });

    private sealed record Entry(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("language")] string Language,
        [property: JsonPropertyName("repo")] string? Repo,
        [property: JsonPropertyName("commit")] string? Commit,
        [property: JsonPropertyName("files")] List<FileEntry> Files);

    private sealed record FileEntry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("bytes")] long? Bytes,
        [property: JsonPropertyName("sha256")] string? Sha256);
}
