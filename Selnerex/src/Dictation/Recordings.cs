using System.IO;
using Selnerex.Model;

namespace Selnerex.Dictation;

// The audio of the recent dictations, so one of them can be asked
// again against a different model.
//
// Seven days is enough to come back and look.
public static class Recordings
{
    /// <summary>
    /// One queue for every disk step, so a Delete or Prune posted after a Save runs after that
    /// write.
    /// </summary>
    static readonly SerialQueue disk = new();
    public static readonly TimeSpan PruneEvery = TimeSpan.FromHours(1);

    public static string PathOf(string id) => Path.Combine(Paths.Recordings, id + ".wav");

    public static void Save(string id, byte[] wav, Action done)
    {
        disk.Post(() =>
        {
            try
            {
                Files.WriteAtomic(PathOf(id), wav);
                // done runs only after a successful write, and on the UI thread; with no running
                // Application it never runs.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(done);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { AppLog.Write("Recordings: save failed (" + e.GetType().Name + ")"); }
        });
    }

    public static void Delete(string id) => disk.Post(() =>
    {
        // Any failure is ignored and the file stays.
        try { File.Delete(PathOf(id)); } catch (Exception) { }
    });

    // "Delete all my data" must mean the audio too — it is the person's voice.
    public static void DeleteAll() => disk.Post(() =>
    {
        try { if (Directory.Exists(Paths.Recordings)) Directory.Delete(Paths.Recordings, true); }
        catch (Exception) { }
    });

    public static int Count()
        => Directory.Exists(Paths.Recordings) ? Directory.GetFiles(Paths.Recordings, "*.wav").Length : 0;

    public static void Prune(HistoryStore history, Action<string>? removed = null)
    {
        // Two conditions: audio goes when its entry has left the
        // history, and when it is older than seven days.
        var keep = history.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // The history and the cutoff are read on the caller's thread at the moment Prune is
        // called, not when the queue reaches this work.
        DateTime cutoff = DateTime.UtcNow.AddDays(-Settings.RecordingDays);

        disk.Post(() =>
        {
            if (!Directory.Exists(Paths.Recordings)) return;
            var removedNow = new List<string>();
            foreach (var file in Directory.GetFiles(Paths.Recordings, "*.wav"))
            {
                var id = Path.GetFileNameWithoutExtension(file);
                // A file stays only while both conditions hold: one written eight days ago goes
                // even if its entry is still in the history.
                if (keep.Contains(id) && File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                try { File.Delete(file); removedNow.Add(id); }
                catch (Exception) { }
            }
            if (removedNow.Count == 0) return;

            // Tell the list as well as the disk — otherwise it offers a
            // button that can only fail. Back on the UI thread, and for
            // the entries still there: one about to be Deleted anyway
            // does not need to be told.
            AppLog.Write($"Recordings: pruned {removedNow.Count}, {Count()} kept");
            var marked = removedNow.Where(keep.Contains).ToList();
            if (removed is null || marked.Count == 0) return;
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                foreach (var id in marked) removed(id);
            });
        });
    }
}
