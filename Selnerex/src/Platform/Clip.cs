using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Selnerex.Platform;

public static class Clip
{
    /// <summary>
    /// Registered clipboard format names. Hide puts them on outgoing content, and Snapshot refuses
    /// to keep content that carries any of them.
    /// </summary>
    private const string ExcludeFromMonitors = "ExcludeClipboardContentFromMonitorProcessing";
    private const string CanIncludeInHistory = "CanIncludeInClipboardHistory";
    private const string CanUploadToCloud = "CanUploadToCloudClipboard";

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    // Changes on any copy in any app.
    public static uint Sequence => GetClipboardSequenceNumber();

    public static bool SetText(string text, bool hidden = false)
    {
        // Up to 10 tries 30 ms apart, so about 300 ms of waiting before giving up and returning
        // false.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                var data = new DataObject(DataFormats.UnicodeText, text);
                if (hidden) Hide(data);
                // copy: true keeps the data on the clipboard after this process exits.
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (ExternalException)
            {
                // CLIPBRD_E_CANT_OPEN: another app holds it; wait and retry.
                Thread.Sleep(30);
            }
        }
        AppLog.Write("Clipboard: busy");
        return false;
    }

    // Formats that, when present, mean the content is not to be restored.
    private static readonly string[] NoRestore =
    {
        ExcludeFromMonitors, CanIncludeInHistory, CanUploadToCloud,
        "Clipboard Viewer Ignore",
    };

    // Marks the content so clipboard history, cloud sync and monitors skip it.
    private static void Hide(DataObject data)
    {
        data.SetData(ExcludeFromMonitors, new MemoryStream(new byte[4]));
        data.SetData(CanIncludeInHistory, new MemoryStream(new byte[4]));
        data.SetData(CanUploadToCloud, new MemoryStream(new byte[4]));
    }

    // Also offered as raw PNG under "PNG" for apps that read that format.
    public static bool SetImage(byte[] png)
    {
        try
        {
            using var stream = new MemoryStream(png);
            // OnLoad decodes the whole image now, because the using stream is disposed when the
            // method returns.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var data = new DataObject();
            data.SetImage(frame);
            // A separate stream over the same bytes, since the decoding stream above gets
            // disposed.
            data.SetData("PNG", new MemoryStream(png));
            Clipboard.SetDataObject(data, copy: true);
            return true;
        }
        catch (Exception e)
        {
            AppLog.Write($"Clipboard: image failed ({e.GetType().Name})");
            return false;
        }
    }

    // Copies every format of the current content; concealed content is not kept.
    public static (DataObject? data, string? skipped) Snapshot()
    {
        try
        {
            var current = Clipboard.GetDataObject();
            if (current is null) return (null, null);
            var formats = current.GetFormats(false);
            // Concealed content yields no snapshot plus a reason, so the caller can tell it apart
            // from an empty or unreadable clipboard.
            if (formats.Any(f => NoRestore.Contains(f, StringComparer.OrdinalIgnoreCase))) return (null, "concealed");
            if (formats.Length == 0) return (null, null);
            var snapshot = new DataObject();
            foreach (var format in formats)
            {
                try
                {
                    // autoConvert: false keeps each format only as stored, not duplicates
                    // converted from others.
                    var value = current.GetData(format, autoConvert: false);
                    if (value is not null) snapshot.SetData(format, value, autoConvert: false);
                }
                catch (Exception) { /* one unreadable format isn't fatal */ }
            }
            return (snapshot, null);
        }
        catch (Exception) { return (null, "unreadable"); }
    }

    // A null snapshot clears the clipboard.
    public static bool Restore(DataObject? snapshot)
    {
        // Same retry budget as SetText, but any exception counts as busy here.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                if (snapshot is null) Clipboard.Clear();
                else
                {
                    // Restored content is always marked hidden, so putting it back skips clipboard
                    // history and cloud sync; Snapshot then reads it as concealed, and ClipboardKeeper
                    // knows it as the user's by its sequence instead.
                    Hide(snapshot);
                    Clipboard.SetDataObject(snapshot, copy: true);
                }
                return true;
            }
            catch (Exception) { Thread.Sleep(30); }
        }
        AppLog.Write("Clipboard: busy, not restored");
        return false;
    }
}
