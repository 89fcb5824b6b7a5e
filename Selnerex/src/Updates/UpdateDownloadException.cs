namespace Selnerex.Updates;

/// The named, user-visible update failures — mirrored from the macOS `UpdateDownload.Failure` so
/// the bridge's verify codes stay identical across platforms (docs/update.md). Nothing wraps
/// these in a generic message: the first reason always survives to the alert and the record.
public sealed class UpdateDownloadException(string reason) : Exception(reason)
{
    /// <summary>
    /// The reason is exactly the constructor message, with nothing prepended.
    /// </summary>
    public string Reason => Message;
}
