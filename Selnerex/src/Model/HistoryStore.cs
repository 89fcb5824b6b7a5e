using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Model;

// Newest-first, cap 500, whole array written atomically by one queued writer.
public sealed class HistoryStore
{
    public const int Cap = 500;
    public const int DefaultLimit = 50;

    private readonly string path;
    private readonly SerialQueue disk = new();
    private readonly object diskLock = new();
    private readonly Func<DateTimeOffset> now;
    private string retention;
    private bool needsCorruptBackup;
    public bool SavingEnabled { get; private set; }
    public event Action? Pruned;
    private List<HistoryItem> stored = new();

    public HistoryStore(string path, bool savingEnabled, string retention, Func<DateTimeOffset>? now = null)
    {
        this.path = path;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        SavingEnabled = savingEnabled;
        this.retention = retention;
        // Nothing is loaded. The file and any corrupt backup are deleted.
        if (!savingEnabled) { Purge(); return; } // turning it off removes the file
        Load();
        PruneExpired();
    }

    public IReadOnlyList<HistoryItem> Items => stored;

    private static TimeSpan? MaxAge(string retention) => retention switch
    {
        "days7" => TimeSpan.FromDays(7),
        "days30" => TimeSpan.FromDays(30),
        _ => null,
    };

    private void Load()
    {
        try
        {
            if (!File.Exists(path)) return;
            // Read per element, so one unreadable entry doesn't lose the rest.
            var nodes = (JsonNode.Parse(File.ReadAllText(path)) as JsonObject)?["items"] as JsonArray;
            // Readable JSON whose top level isn't `{"items":[...]}`: backed up
            // on the next save.
            if (nodes is null) { needsCorruptBackup = true; return; }
            // Newest first by date regardless of file order.
            stored = nodes.Select(HistoryItem.FromJson).OfType<HistoryItem>().OrderByDescending(i => i.Date).ToList();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            needsCorruptBackup = true;
            AppLog.Write($"History: unreadable file ({e.GetType().Name})");
        }
    }

    public void SetSavingEnabled(bool enabled)
    {
        SavingEnabled = enabled;
        if (!enabled) Purge();
    }

    public void SetRetention(string value)
    {
        if (retention == value) return;
        PruneExpired(); // under the old setting first
        retention = value;
        if (!SavingEnabled) return;
        // With a window set and nothing pruned, an existing file is still rewritten once. A
        // pruning pass has already saved on its own.
        if (MaxAge(value) is not null && !PruneExpired() && File.Exists(path)) Save();
    }

    // Drops entries older than the retention window and saves once.
    private bool PruneExpired()
    {
        if (MaxAge(retention) is not { } maxAge || stored.Count == 0) return false;
        // Newest-first, so the oldest is last.
        var cutoff = now() - maxAge;
        // For example, with days7 an entry exactly seven days old is kept. Only entries strictly
        // before the cutoff go.
        if (stored[^1].Date >= cutoff) return false;
        stored.RemoveAll(i => i.Date < cutoff);
        Save(); // one rewrite; the caller doesn't need its own
        Pruned?.Invoke();
        return true;
    }

    // Turning saving off removes the file and any corrupt backup.
    private void Purge()
    {
        stored = new List<HistoryItem>();
        lock (diskLock)
        {
            needsCorruptBackup = false;
            foreach (var p in new[] { path, CorruptPath })
                try { File.Delete(p); }
                catch (IOException) { AppLog.Write("History: removal failed"); }
        }
    }

    // Dedup, cap, newest-first; returns the dropped ids so the caller can
    // delete their audio.
    public List<string> Append(HistoryItem item)
    {
        if (!SavingEnabled) return new List<string>();
        PruneExpired();
        // Older than the window: not kept at all.
        if (MaxAge(retention) is { } maxAge && item.Date < now() - maxAge) return new List<string> { item.Id };
        // Re-appending an existing id replaces that entry rather than duplicating it.
        stored.RemoveAll(i => i.Id == item.Id);
        // Inserted by date, keeping newest-first.
        int index = stored.FindIndex(i => i.Date <= item.Date);
        stored.Insert(index < 0 ? stored.Count : index, item);
        var truncated = new List<string>();
        // For example, 500 stored plus one append gives 501, and the single oldest id is returned.
        if (stored.Count > Cap)
        {
            truncated = stored.Skip(Cap).Select(i => i.Id).ToList();
            stored.RemoveRange(Cap, stored.Count - Cap);
        }
        Save();
        return truncated;
    }

    public HistoryItem? Item(string id) => stored.FirstOrDefault(i => i.Id == id);

    public List<HistoryItem> List(string? query, int? limit, DateTimeOffset? before)
    {
        var q = (query ?? "").Trim().ToLowerInvariant();
        // For example, limit 0 becomes 1, 1000 becomes 500, and null becomes 50.
        var cap = Math.Max(1, Math.Min(limit ?? DefaultLimit, Cap));
        var rows = new List<HistoryItem>();
        foreach (var item in stored)
        {
            // before is exclusive, so the last date of one page can be passed to get the next
            // page.
            if (before is { } b && item.Date >= b) continue;
            // Case-insensitive substring match over clean text, raw text and app name.
            if (q.Length > 0 && !$"{item.Clean} {item.Raw} {item.AppName}".ToLowerInvariant().Contains(q)) continue;
            rows.Add(item);
            if (rows.Count == cap) break;
        }
        return rows;
    }

    public bool Delete(string id)
    {
        PruneExpired();
        if (stored.RemoveAll(i => i.Id == id) == 0) return false;
        Save();
        return true;
    }

    public HistoryItem? SetFlagged(bool flagged, string id)
    {
        PruneExpired();
        if (Item(id) is not { } item) return null;
        if (item.Flagged != flagged) { item.Flagged = flagged; Save(); }
        return item;
    }

    public HistoryItem? SetUndo(string? undo, string id)
    {
        PruneExpired();
        if (Item(id) is not { } item) return null;
        if (item.Undo != undo) { item.Undo = undo; Save(); }
        return item;
    }

    public HistoryItem? SetHasRecording(bool has, string id)
    {
        // Returns null for an unknown id. An unchanged value writes nothing.
        if (Item(id) is not { } item) return null;
        if (item.HasRecording == has) return item;
        item.HasRecording = has;
        Save();
        return item;
    }

    public void Clear()
    {
        if (!SavingEnabled) return; // nothing can exist to clear; and don't write a {"items":[]} file nothing asked for
        stored = new List<HistoryItem>();
        Save();
    }

    // Words dictated today, for the header chip.
    public int WordsToday()
    {
        // Today means the local calendar day. Comparisons between offsets use the instant, so
        // UTC-stored dates compare correctly.
        var nowLocal = DateTimeOffset.Now;
        var startOfDay = new DateTimeOffset(nowLocal.Date, nowLocal.Offset);
        int total = 0;
        foreach (var item in stored)
        {
            // Entries are newest-first, so everything before the first
            // pre-today item qualifies and the rest can be skipped unread.
            if (item.Date < startOfDay) break;
            // Up to a minute in the future still counts.
            if (item.Date <= nowLocal.AddSeconds(60)) total += WordCount.Of(item.Clean);
        }
        return total;
    }

    private string CorruptPath => Path.Combine(Path.GetDirectoryName(path)!, "history.corrupt.json");

    private void Save()
    {
        // Serialized now on the caller's thread, so later changes to stored can't alter this
        // queued write.
        var json = new JsonObject { ["items"] = new JsonArray(stored.Select(i => (JsonNode)i.ToJson()).ToArray()), ["version"] = 1 }.ToJsonString();
        // One queued writer, in order; an unreadable file is moved aside first, and nothing is
        // written once saving is off.
        disk.Post(() =>
        {
            lock (diskLock)
            {
                if (!SavingEnabled) return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    if (needsCorruptBackup)
                    {
                        // overwrite: true replaces an earlier backup with the latest unreadable
                        // file.
                        if (File.Exists(path)) File.Move(path, CorruptPath, overwrite: true);
                        needsCorruptBackup = false;
                    }
                    Files.WriteAtomic(path, json);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Write($"History: save failed ({e.GetType().Name})"); }
            }
        });
    }

    public void Flush() => disk.Flush();
}
