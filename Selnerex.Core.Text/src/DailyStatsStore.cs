using System.Linq;
using System.Text.Json.Nodes;

namespace Selnerex.Core.Text;

/// <summary>Daily totals kept in a file of their own, each change saved on a queue behind the writes asked for before.</summary>
public sealed class DailyStatsStore
{
    /// <summary>The stats file in the same directory as the history file.</summary>
    public static string PathNextTo(string historyPath) =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(historyPath) ?? "", "stats.json");

    public string Path { get; }

    /// <summary>Never null, and a file this cannot read counts as missing.</summary>
    public DailyStats Stats { get; private set; }

    /// <summary>True while no file could be read, the first backfill, record or reset clears it.</summary>
    public bool IsNew { get; private set; }

    /// <summary>Writes applied in order on one queue, behind the one already in flight.</summary>
    private readonly object gate = new();
    private Task pending = Task.CompletedTask;
    private readonly Func<TimeZoneInfo> zone;
    private readonly Action<string>? log;

    public DailyStatsStore(string path, Func<TimeZoneInfo>? zone = null, Action<string>? log = null)
    {
        Path = path;
        this.zone = zone ?? (() => TimeZoneInfo.Local);
        this.log = log;
        byte[] data;
        // A file that is missing or cannot be opened starts an empty set marked new, so Backfill
        // may fill it.
        try { data = File.ReadAllBytes(path); }
        catch (Exception) { Stats = new(); IsNew = true; return; }
        try
        {
            var json = JsonNode.Parse(data);
            Stats = DailyStats.FromJson(json?["stats"]);
            IsNew = false;
        }
        catch (Exception)
        {
            Stats = new();
            IsNew = true;
            // Only the size is logged, never the file's content.
            log?.Invoke($"Stats: unreadable file ({data.Length} bytes)");
        }
    }

    public IReadOnlyList<DailyStats.Day> Days => Stats.Days;

    /// <summary>Fills a new set from the given items, oldest first, in the zone the store records in.</summary>
    public void Backfill(IEnumerable<StatsItem> items, IReadOnlyList<string> languages)
    {
        // Backfill runs at most once and only on a new set. A record or reset first makes it do
        // nothing, so items are never counted twice.
        if (!IsNew) return;
        IsNew = false;
        var zone = this.zone();
        // The zone is read once, so every item in one backfill is filed by the same zone, oldest
        // first whatever order the items come in.
        var ordered = items.OrderBy(i => i.Date).ToList();
        foreach (var item in ordered)
            Stats.Record(item, languages, zone);
        Save();
        log?.Invoke($"Stats: filled from History, {ordered.Count} items into {Stats.Days.Count} days");
    }

    /// <summary>Adds one item to the matching day, saved on the queue.</summary>
    public void Record(StatsItem item, IReadOnlyList<string> languages)
    {
        IsNew = false;
        Stats.Record(item, languages, zone());
        Save();
    }

    public void Reset()
    {
        IsNew = false;
        Stats = new();
        Save();
    }

    /// <summary>Waits for every write asked for so far.</summary>
    public void Flush()
    {
        Task queued;
        // The task is taken under the lock but waited on outside it, so saves queued meanwhile are
        // not blocked and are not waited for.
        lock (gate) queued = pending;
        queued.Wait();
    }

    /// <summary>Queues one write of the whole set, built now, and returns without waiting.</summary>
    private void Save()
    {
        // The JSON is built on the caller's thread, so the write holds the set as it is now,
        // whatever changes after.
        string json = new JsonObject { ["stats"] = Stats.ToJson(), ["version"] = 1 }.ToJsonString();
        string path = Path;
        lock (gate)
            pending = pending.ContinueWith(_ =>
            {
                // Every failure is caught and logged, so the queued task never faults and later
                // writes and Flush still run.
                try
                {
                    var folder = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                    // Written to a side file and then moved over the old one, so a failed write
                    // leaves the previous file in place rather than a partial one.
                    var temp = path + ".tmp";
                    File.WriteAllText(temp, json);
                    File.Move(temp, path, overwrite: true);
                }
                catch (Exception error) { log?.Invoke($"Stats: save failed ({error.GetType().Name} {error.HResult})"); }
            }, TaskScheduler.Default);
    }
}
