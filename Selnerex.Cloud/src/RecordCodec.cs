using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>One item pulled from the server, decoded far enough to apply locally.</summary>
sealed record PulledItem(SyncKind Kind, string Id, long Version, SyncPayload? Payload, bool Purged = false)
{
    internal string Key => SyncLists.Key(Kind, Id);
}

/// <summary>One local change to push (an update/insert when Payload is set, otherwise a delete).</summary>
sealed record PushItem(SyncKind Kind, string Id, SyncPayload? Payload, long? BaseVersion)
{
    internal string Key => SyncLists.Key(Kind, Id);

    /// <summary>
    /// On a delete, payload is written as JSON null; baseVersion is null when no version is given.
    /// </summary>
    internal JsonObject Json() => new()
    {
        ["kind"] = SyncKinds.Raw(Kind),
        ["id"] = Id,
        ["payload"] = Payload?.Json(),
        ["baseVersion"] = BaseVersion,
    };
}
