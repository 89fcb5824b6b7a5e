namespace Selnerex.Bridge;

using System.Text.Json.Nodes;

using Selnerex.Model;

// A stats sink that records nothing and always reports no days.
internal sealed class NoStats : IStats
{
    /// <summary>
    /// The collection expression builds a new empty array on every call, so callers can change what
    /// they get back.
    /// </summary>
    public JsonArray Days() => [];
    public void Record(HistoryItem item, IReadOnlyList<string> languages)
    {
    }

    public void Reset()
    {
    }
}
