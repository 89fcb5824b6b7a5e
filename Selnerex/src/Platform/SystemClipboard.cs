using System.Windows;
using Selnerex.Insert;

namespace Selnerex.Platform;

// Carries the DataObject through the interface so Restore keeps the
// snapshot's other formats.
public sealed class SystemClipboard : IClipboardBoard
{
    public uint Sequence => Clip.Sequence;

    public (object? snapshot, string? skipped) Read()
    {
        var (data, skipped) = Clip.Snapshot();
        return (data, skipped);
    }

    public bool Write(string text, bool hidden) => Clip.SetText(text, hidden);

    /// <summary>
    /// A snapshot that isn't a DataObject, null included, clears the clipboard.
    /// </summary>
    public bool Restore(object? snapshot) => Clip.Restore(snapshot as DataObject);
}
