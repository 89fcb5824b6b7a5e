using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selnerex.Speech;

public sealed class ModelProgressStateConverter : JsonConverter<ModelProgressState>
{
    /// <summary>
    /// Any value without its own arm, Ready included, is written as "ready".
    /// </summary>
    public static string Name(ModelProgressState state) => state switch
    {
        ModelProgressState.Downloading => "downloading",
        ModelProgressState.Verifying => "verifying",
        ModelProgressState.Waiting => "waiting",
        ModelProgressState.Paused => "paused",
        ModelProgressState.Failed => "failed",
        ModelProgressState.Connecting => "connecting",
        _ => "ready",
    };

    /// <summary>
    /// Accepts exactly the seven names that Name produces and throws JsonException for any other
    /// string, so an unknown state fails deserialisation instead of falling back to a default.
    /// </summary>
    public override ModelProgressState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString() switch
        {
            "downloading" => ModelProgressState.Downloading,
            "verifying" => ModelProgressState.Verifying,
            "waiting" => ModelProgressState.Waiting,
            "paused" => ModelProgressState.Paused,
            "failed" => ModelProgressState.Failed,
            "ready" => ModelProgressState.Ready,
            "connecting" => ModelProgressState.Connecting,
            _ => throw new JsonException("model progress state"),
        };

    public override void Write(Utf8JsonWriter writer, ModelProgressState value, JsonSerializerOptions options) =>
        writer.WriteStringValue(Name(value));
}
