using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>Wire-contract JSON (ADR 051). Responses are tolerated rather than trusted: malformed or
/// renamed fields degrade to absent values and never fail the caller.</summary>
internal static class CloudJson
{
    internal static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>Parse a JSON object body to an EDITABLE document. Tolerant of garbage: malformed
    /// or non-object bodies come back EMPTY, so the caller classifies the response rather than
    /// the parser throwing.</summary>
    internal static JsonObject Object(byte[] body)
    {
        // An empty body skips the parser and yields the same empty object a malformed body does.
        if (body.Length == 0) return new JsonObject();
        try
        {
            // A valid array, scalar or JSON null is not a JsonObject, so it also degrades to an
            // empty object instead of throwing.
            return JsonNode.Parse(body) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    internal static StringContent Content(JsonNode json) =>
        new(json.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>Tolerant version-skew readers over an EDITABLE document: a missing name and a
    /// wrong type both come back null.</summary>
    internal static string? String(JsonObject json, string name) =>
        json?[name] is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? (string?)value : null;

    internal static bool? Bool(JsonObject json, string name) => Bool(json?[name]);

    internal static bool? Bool(JsonNode? node) =>
        node is JsonValue value
        && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? (bool?)value : null;

    /// <summary>Numbers come back whatever form the service wrote: 120000, 120000.0, or 1.2E5.</summary>
    internal static long? Int64(JsonNode? node)
    {
        if (node is not JsonValue value
            || value.GetValueKind() != JsonValueKind.Number)
            return null;
        // Only integral text fits long directly; 120000.0 and 1.2E5 fall through to the double
        // path, which truncates toward zero (1.9 gives 1) and stays under 9.2e18 so the cast
        // cannot leave long's range.
        if (value.TryGetValue<long>(out var integral)) return integral;
        if (value.TryGetValue<double>(out var fraction)
            && double.IsFinite(fraction)
            && Math.Abs(fraction) < 9.2e18) return (long)fraction;
        return null;
    }

    internal static int? Int(JsonNode? node)
    {
        if (node is not JsonValue value
            || value.GetValueKind() != JsonValueKind.Number)
            return null;
        // Unlike Int64, a fractional value is refused rather than truncated: 2.0 gives 2, 2.5
        // gives null.
        if (value.TryGetValue<int>(out var integral)) return integral;
        if (value.TryGetValue<double>(out var fraction)
            && fraction == Math.Floor(fraction)
            && fraction >= int.MinValue
            && fraction <= int.MaxValue) return (int)fraction;
        return null;
    }

    internal static double? Double(JsonNode? node) =>
        node is JsonValue { } value
        && value.GetValueKind() == JsonValueKind.Number
        && value.TryGetValue<double>(out var number)
            ? (double?)number : null;

    internal static JsonArray Strings(IEnumerable<string> values) =>
        new([.. values.Select(s => (JsonNode?)JsonValue.Create(s))]);
}
