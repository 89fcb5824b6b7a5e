using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Selnerex.Updates;

/// <summary>
/// Finds, downloads and installs updates. The host calls <see cref="OnTick"/> from a timer and
/// <see cref="OnFocus"/> when the app is activated; <see cref="UpdateCheckPolicy"/> decides when a
/// check is due. The app's start owns it and answers the bridge from it: updatesConfigured from
/// <see cref="Configured"/>, updateReady from <see cref="Ready"/> and <see cref="ReadyChanged"/>
/// (raised on a worker thread), checkForUpdates and installUpdate from the methods of those names.
/// </summary>
public sealed class WindowsUpdateEngine
{
    readonly HttpClient http;
    readonly ECDsa? key;
    readonly string version;
    readonly long build;
    readonly string exe;
    readonly Action<string> log;
    readonly Func<TimeSpan> clock;
    readonly UpdateCheckPolicy policy;
    readonly UpdateDownloader downloader;
    readonly UpdateInstaller installer = new();
    readonly string cachePath;
    Task current = Task.CompletedTask;
    /// <summary>
    /// The newer release being downloaded or downloaded, and its verified file once it is there.
    /// </summary>
    UpdateRelease? release;
    string? downloaded;

    /// <param name="key">The pinned key; null leaves updates unconfigured.</param>
    /// <param name="exe">The running exe, which an update replaces.</param>
    /// <param name="folder">Where downloads and the feed cache are kept.</param>
    public WindowsUpdateEngine(HttpClient http, ECDsa? key, string version, long build, string exe,
        string folder, Action<string> log, Func<TimeSpan>? clock = null)
    {
        this.http = http;
        this.key = key;
        this.version = version;
        this.build = build;
        this.exe = exe;
        this.log = log;
        var started = Stopwatch.GetTimestamp();
        this.clock = clock ?? (() => Stopwatch.GetElapsedTime(started));
        policy = new UpdateCheckPolicy(this.clock);
        downloader = new UpdateDownloader(http, folder, log);
        cachePath = Path.Combine(folder, UpdateFeedCache.FileName);
    }

    /// <summary>This machine's package in the feed.</summary>
    public string Arch { get; init; } = MachineArch;

    public static string MachineArch => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";

    /// <summary>Starts a process with these arguments; true when one was created.</summary>
    public Func<string, string[], bool> Start { get; init; } = StartProcess;

    /// <summary>Shows a file in its folder.</summary>
    public Action<string> Reveal { get; init; } = RevealInFolder;

    /// <summary>Ends the app once the updated copy has started.</summary>
    public Action? Quit { get; set; }

    public bool Configured => key is not null;

    /// <summary>The update the app shows: its version, and the progress while it downloads.</summary>
    public (string Version, bool Downloading, double? Progress)? Ready { get; private set; }

    /// <summary>Raised as <see cref="Ready"/> changes; a null version when it is cleared.</summary>
    public event Action<string?, bool, double?>? ReadyChanged;

    /// <summary>At launch: removes the images and extractions an earlier update left behind.</summary>
    public void AtLaunch()
    {
        var removed = installer.Cleanup(exe)
            + UpdateInstaller.PruneExtractions(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(exe));
        if (removed > 0)
            log($"Updates: {removed} leftovers of an earlier update removed");
    }

    public void OnTick()
    {
        if (Configured && current.IsCompleted && policy.UntilDue == TimeSpan.Zero)
            current = CheckAsync(false);
    }

    public void OnFocus()
    {
        if (Configured && current.IsCompleted && policy.MayCheckOnFocus)
            current = CheckAsync(false);
    }

    /// <summary>The user's check: it downloads whatever the backoff says. False when updates are
    /// not configured.</summary>
    public bool CheckForUpdates()
    {
        if (!Configured)
            return false;
        if (current.IsCompleted)
            current = CheckAsync(true);
        return true;
    }

    /// <summary>One check of the feed, and the download of a newer release it names.</summary>
    public async Task CheckAsync(bool manual)
    {
        policy.Started();
        UpdateRelease? found;
        try
        {
            found = await FindAsync();
            policy.Finished(true);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UpdateFeedException or IOException)
        {
            policy.Finished(false);
            log("Updates: the check failed (" + (e is UpdateFeedException f ? f.Reason : e.GetType().Name) + ")");
            return;
        }
        if (found is null)
        {
            release = null;
            downloaded = null;
            Show(null, false, null);
            downloader.Prune(null);
            return;
        }
        if (found == release && downloaded is not null || !policy.MayDownload(manual))
            return;
        await DownloadAsync(found);
    }

    /// <summary>The feed's release for this machine when it is newer than this copy, else null.</summary>
    async Task<UpdateRelease?> FindAsync()
    {
        var cache = UpdateFeedCache.Load(cachePath);
        using var request = new HttpRequestMessage(HttpMethod.Get, UpdateFeed.Url);
        cache?.Apply(request);
        using var response = await http.SendAsync(request);
        string feed;
        UpdateFeedCache? fresh = null;
        if (response.StatusCode == HttpStatusCode.NotModified && cache is not null)
            feed = cache.Feed;
        else if (response.StatusCode == HttpStatusCode.OK)
        {
            feed = await response.Content.ReadAsStringAsync();
            fresh = UpdateFeedCache.From(response, feed);
        }
        else
            throw new UpdateFeedException("http " + (int)response.StatusCode);
        UpdateRelease? r;
        // A stored feed that no longer parses is dropped, so the next check fetches it whole.
        try { r = UpdateFeed.Parse(feed, Arch); }
        catch (UpdateFeedException) { UpdateFeedCache.Forget(cachePath); throw; }
        if (response.StatusCode == HttpStatusCode.OK)
        {
            if (fresh is not null) fresh.Save(cachePath);
            else UpdateFeedCache.Forget(cachePath);
        }
        if (r is null)
        {
            log("Updates: the feed has no package for " + Arch);
            return null;
        }
        if (UpdateFeed.NeedsNewerOS(r, Environment.OSVersion.Version))
        {
            log($"Updates: {r.Version} needs Windows {r.MinimumOS}");
            return null;
        }
        return UpdateVersion.IsNewer(r, version, build) ? r : null;
    }

    async Task DownloadAsync(UpdateRelease r)
    {
        release = r;
        downloaded = null;
        var gate = new UpdateProgressGate(r.File.Size, clock);
        Show(r.Version, true, gate.Begin(downloader.BytesOnDisk(r)));
        try
        {
            var path = await downloader.DownloadAsync(r, key!, CancellationToken.None,
                bytes => { if (gate.Report(bytes) is { } p) Show(r.Version, true, p); });
            policy.DownloadReset();
            downloader.Prune(r);
            downloaded = path;
            Show(r.Version, false, null);
            log($"Updates: {r.Version} ({r.Build}) is ready");
        }
        catch (Exception e) when (e is UpdateDownloadException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            policy.DownloadFailed();
            release = null;
            Show(null, false, null);
            log("Updates: the download failed (" + (e is UpdateDownloadException d ? d.Reason : e.GetType().Name) + ")");
        }
    }

    void Show(string? v, bool downloading, double? progress)
    {
        // Clearing what was already clear changes nothing, and the page is not redrawn for it.
        if (v is null && Ready is null) return;
        Ready = v is null ? null : (v, downloading, progress);
        ReadyChanged?.Invoke(v, downloading, progress);
    }

    /// <summary>
    /// Puts the downloaded update in: staged, swapped in, started with the relaunch arguments,
    /// and then the app quits; where this copy's folder is not writable, the download is shown
    /// in its folder instead. False when there is no update or it could not go in.
    /// </summary>
    public bool InstallUpdate()
    {
        if (release is not { } r || downloaded is not { } path || key is null)
            return false;
        if (installer.Plan(exe) == InstallWay.OpenFolder)
        {
            log("Updates: this copy's folder is not writable, the download is shown instead");
            Reveal(path);
            return true;
        }
        try
        {
            installer.Stage(exe, path, r, key);
            installer.Swap(exe);
        }
        catch (Exception e) when (e is UpdateDownloadException or IOException or UnauthorizedAccessException)
        {
            installer.Discard(exe);
            log("Updates: the update could not be put in place (" + (e is UpdateDownloadException d ? d.Reason : e.GetType().Name) + ")");
            return false;
        }
        if (!Start(exe, UpdateLaunch.Relaunch(version, Environment.ProcessId)))
        {
            log(installer.Undo(exe)
                ? "Updates: the updated copy did not start, the prior one is back"
                : "Updates: the updated copy did not start, and the prior one could not be put back");
            return false;
        }
        log($"Updates: {r.Version} ({r.Build}) installed, restarting");
        Quit?.Invoke();
        return true;
    }

    static bool StartProcess(string file, string[] args)
    {
        try
        {
            var start = new ProcessStartInfo(file) { UseShellExecute = false };
            foreach (var a in args)
                start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            return p is not null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    static void RevealInFolder(string path)
    {
        try { using var _ = Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }
}
