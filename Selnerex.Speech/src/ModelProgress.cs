using System.Text.Json.Serialization;

namespace Selnerex.Speech;

/// <summary>
/// Progress of downloading and verifying a model. EtaSeconds, RetryInSeconds and Error are
/// left out of the JSON while they are not set.
/// </summary>
public sealed record ModelProgress(
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("done")] long Done,
    [property: JsonPropertyName("total")] long Total,
    [property: JsonPropertyName("state")] ModelProgressState State,
    [property: JsonPropertyName("etaSeconds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? EtaSeconds = null,
    [property: JsonPropertyName("retryInSeconds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RetryInSeconds = null,
    [property: JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error = null);

/// <summary>
/// A model found on disk. Unlike the optional fields of ModelProgress, all three fields are always
/// written.
/// </summary>
public sealed record LocalModel(
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("complete")] bool Complete);
