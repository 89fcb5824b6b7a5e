using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Selnerex.Speech.Engines;

namespace Selnerex.Speech;

// Offline spoken-text engine.
public sealed partial class LocalSpeech : ILocalSpeech, IAsyncDisposable
{
	private sealed record Check(string Directory, List<ModelFile> Trusted, string How, bool Interrupted, string Split);
	internal sealed record Verified(ModelMarker.Stamp? Stamp);
	internal delegate ISpeechEngine OpenEngine(string directory, string model);

	// How long a kept engine may sit untouched before its memory is freed. Ten minutes covers an editing pause; after that the speaker has moved on and the memory is better given back.
	public static readonly TimeSpan KeepPreviousFor = TimeSpan.FromMinutes(10);
	// The most a delete waits for a dictation to end before it gives up and says so. Working at once would pull a model out from under a decode that is already running on it, so the wait is bounded and its timeout is reported rather than hidden.
	public static readonly TimeSpan DeleteWait = TimeSpan.FromSeconds(5);

	// What separates a machine too small to keep an engine from one that is not, decided once rather than by measuring in the middle of a dictation.
	public const long KeepThreshold = 8_589_934_592L;

	/// <summary>
	/// This is read fresh on each access, and the constructor reads it once.
	/// </summary>
	private static long PhysicalMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

	public static LocalSpeech Create(string? root = null)
	{
		var catalog = ModelCatalog.Bundled(root);
		// The names in use are every folder a model is read from, so sweeping before anything loads takes nothing that is open.
		var kept = catalog.Models.Values.Select(m => m.FolderName).ToHashSet();
		var cleared = ModelStorage.CleanUp(catalog.Root, kept, null);
		if (cleared > 0) SpeechLog.Write($"LocalSpeech: removed {cleared} old partial download(s)");
		return new LocalSpeech(catalog, null, OpenNative, _ => true);
	}

	private static ISpeechEngine OpenNative(string directory, string model)
	{
		return LocalSpeechRoute.UsesWhisper(model)
			? WhisperEngine.Open(directory, null, model == "full")
			: TransducerEngine.Open(directory, model, 4);
	}

	internal LocalSpeech(
		ModelCatalog catalog,
		ModelDownloads? downloads,
		OpenEngine open,
		Func<string, bool> available,
		TimeSpan? backoff = null,
		TimeSpan? keepFor = null,
		bool? keepsEngines = null,
		bool? trustMarker = null)
	{
		this.catalog = catalog;
		// Only a downloads instance made here is paused as owned and disposed by DisposeAsync.
		ownsDownloads = downloads is null;
		this.downloads = downloads ?? new ModelDownloads();
		this.open = open;
		this.available = available ?? (_ => true);
		this.backoff = backoff ?? TimeSpan.FromSeconds(30);
		this.keepFor = keepFor ?? KeepPreviousFor;
		// Keeping needs both conditions: the variable is not "0" and memory exceeds KeepThreshold.
		// That threshold is 8 × 1024³ bytes, so a machine reporting exactly 8 GiB does not keep.
		this.keepsEngines = keepsEngines ?? (Environment.GetEnvironmentVariable("SDR_KEEP_ENGINE") != "0" && PhysicalMemory > KeepThreshold);
		this.trustMarker = trustMarker ?? Environment.GetEnvironmentVariable("SDR_MODEL_MARKER") != "0";
		this.downloads.ProgressChanged += Downloaded;
		// The log is written only when memory alone decided: the variable did not switch keeping
		// off and the caller did not set it.
		if (Environment.GetEnvironmentVariable("SDR_KEEP_ENGINE") != "0" && !this.keepsEngines && keepsEngines is null)
			SpeechLog.Write("LocalSpeech: previous engine not kept (8 GB of memory or less)");
	}

	private readonly object gate = new();
	private readonly ModelCatalog catalog;
	private readonly ModelDownloads downloads;
	private readonly bool ownsDownloads;
	private readonly OpenEngine open;
	private readonly Func<string, bool> available;
	private readonly TimeSpan backoff;
	private readonly TimeSpan keepFor;
	private readonly bool keepsEngines;
	private readonly bool trustMarker;
	private readonly EngineActivity activity = new();
	private long generation;
	private bool shut;
	private string? selected;
	private string status = "automatic";
	private readonly Dictionary<string, DateTime> retryAfter = new();
	private EngineSlot? current;
	private (EngineSlot Slot, long Id)? kept;
	private long keptCount;
	private CancellationTokenSource? keptExpiry;
	private Task chain = Task.CompletedTask;
	private CancellationTokenSource? preparation;
	private long? downloadTicket;
	// Trusted revisions already checked, and an open not yet trusted its files, as the list of files it trusted; the first lets a repeat open stay on the marker, the second says what there is to check afterwards.
	private readonly HashSet<string> checkedRevisions = [];
	private readonly Dictionary<string, List<ModelFile>> uncheckedFiles = [];
	private bool deleting;
	private (bool Ready, string Language) deferredPrepare;
	private bool deleteRunning;
	private Func<bool> dictationIdle = () => true;
	private Task statusEvents = Task.CompletedTask;
	// Downloads that are not yet in the one at a time slot, so asking for another model while speech is served from a kept engine does not refuse: it waits its turn and is seen downloading. Keyed by model, dropped when its task ends.
	private readonly Dictionary<string, (CancellationTokenSource Stop, Task Run)> userDownloads = new();

	public string Status { get { lock (gate) return status; } }
	public event Action<string>? StatusChanged;
	public event Action<ModelProgress>? ModelProgressChanged;
	public IReadOnlyDictionary<string, ModelProgress> ModelProgress => downloads.LastProgress;
	public bool IsDownloading => downloads.IsTransferring;
	internal string? KeptModel { get { lock (gate) return kept?.Slot.Model; } }
	// False once Shut, or for a model there is no file set for.
	public bool Supports(string model) { lock (gate) return !shut && catalog[model] != null && available(model); }
	// Declared for it, with every file present on disk.
	public bool IsInstalled(string model) => catalog[model] != null && available(model) && catalog.IsOnDisk(model);
	// Every model this build could offer and its size on disk, as of now rather than as of startup, so a download shows up as soon as its last byte lands. Excludes what no machine this build runs on could be offered.
	public IReadOnlyList<LocalModel> ModelSizes() => catalog.Sizes().Where(m => available(m.Model)).ToList();
	public void WatchDictations(Func<bool> idle) { lock (gate) dictationIdle = idle; }

	private void SetStatus(string value)
	{
		if (status == value) return;
		status = value;
		// Handlers run in order of change, off the lock and on the pool. One that throws is
		// swallowed, so later events still go out. Callers hold gate.
		statusEvents = statusEvents.ContinueWith(_ => { try { StatusChanged?.Invoke(value); } catch { } }, TaskScheduler.Default);
	}

	// Pass null, or a model it does not know, to make nothing ready.
	public void Prepare(string? model)
	{
		lock (gate)
		{
			if (shut) return;
			// During a delete only the latest request is kept, and FinishDelete replays it. Ready
			// tells a deferred null (automatic) from no request at all.
			if (deleting) { deferredPrepare = (true, model!); return; }
			var language = model != null && catalog[model] != null && available(model) ? model : null;
			bool cooling = language != null && retryAfter.TryGetValue(language, out var until) && until > DateTime.UtcNow;
			if (selected == language)
			{
				// A model already selected needs nothing from this, except one that has only failed: then a download already waiting is told to try again now, or the model is prepared again unless its retry is still cooling.
				if (language == null || status != language + ":failed") return;
				// A downloadTicket equal to generation means this preparation's download is under
				// way, so a waiting download is told to retry instead of starting over.
				if (downloadTicket == generation && downloads.IsWaiting(language)) downloads.RetryNow(language);
				else if (!cooling) Start(language, false, keepsEngines);
				return;
			}
			// A model still cooling starts straight in the failed state and does no work until its
			// wait ends.
			Start(language, cooling, keepsEngines);
		}
	}

	private void Start(string? language, bool cooling, bool keep)
	{
		preparation?.Cancel();
		// A pending hash walk is cancelled so it does not hold up the new preparation queued
		// behind it on the chain.
		backgroundCheck?.Cancel();
		// Raising the generation makes every earlier preparation stale. Each one checks it under
		// the lock before taking an engine or setting status, and a transcription begun under an
		// older generation drops its result.
		var ticket = ++generation;
		selected = language;
		SetStatus(language == null ? "automatic" : language + (cooling ? ":failed" : ":preparing"));
		// Back to automatic drops every retry wait.
		if (language == null) retryAfter.Clear();
		var model = language == null ? null : catalog[language];

		var stop = new CancellationTokenSource();
		preparation = stop;
		var previous = chain;
		// Each preparation awaits the one before it, so opens, closes and background checks run
		// one at a time in request order. CancellationToken.None makes the task always start, so a
		// superseded run notices its stale ticket itself and the chain keeps moving.
		chain = Task.Run(() => PrepareAsync(ticket, language, model, cooling, keep, previous, stop.Token), CancellationToken.None);
	}

	private async Task PrepareAsync(long ticket, string? language, SpeechModel? model, bool cooling, bool keep, Task previous, CancellationToken cancellation)
	{
		await Quietly(previous).ConfigureAwait(false);
		var total = Stopwatch.StartNew();
		var directory = model == null ? null : catalog.DirectoryOf(model)!;
		var toDispose = new List<EngineSlot>();
		bool restored = false;
		lock (gate)
		{
			if (generation != ticket) return;
			var previousEngine = current;
			current = null;
			// A kept engine is taken back when it holds this language's model from these very files.
			if (!cooling && language != null && kept is { } held && held.Slot.Model == language && SamePath(held.Slot.Directory, directory!))
			{
				current = held.Slot;
				kept = null;
				keptExpiry?.Cancel();
				restored = true;
			}
			if (previousEngine != null)
			{
				if (keep)
				{
					if (kept is { } spare) toDispose.Add(spare.Slot);
					// Only one engine is ever kept, and a spare already held is closed. The id
					// from keptCount lets an expiry timer tell whether the engine it was started
					// for is still the one kept.
					kept = (previousEngine, ++keptCount);
					SpeechLog.Write($"LocalSpeech: previous engine kept ({previousEngine.Model})");
					ScheduleKeptExpiry(kept.Value.Id);
				}
				else
				{
					toDispose.Add(previousEngine);
				}
			}
		}
		foreach (var slot in toDispose) await slot.CloseAsync().ConfigureAwait(false);
		// A cooling run stops here after letting go of the previous engine, so nothing loads until
		// a later request.
		if (model == null || language == null || cooling || cancellation.IsCancellationRequested) return;
		bool ready = false;
		var from = "";
		var trusted = new List<ModelFile>();
		if (restored) { ready = true; from = " (kept engine)"; }
		else
		{
			EngineSlot? opened = null;
			try
			{
				// Progress events change status only for the download carrying this ticket.
				lock (gate) downloadTicket = ticket;
				var check = await CacheAsync(model, trustMarker, cancellation).ConfigureAwait(false);
				if (check.Interrupted) SpeechLog.Write($"LocalSpeech: {language} an open of files trusted by their marker did not finish last time; every file hashed");
				var filesTime = total.Elapsed;
				var after = "";
				// The open is quarantined only when some file was trusted on the marker. Only then
				// is the single retry below taken; every other failure falls to the outer catch.
				try { opened = await OpenAsync(check.Directory, language, check.Trusted.Count > 0, cancellation).ConfigureAwait(false); }
				catch (Exception first) when (first is not OperationCanceledException && check.Trusted.Count > 0 && !cancellation.IsCancellationRequested)
				{
					// An open that fails on files a marker vouched for is retried once with every file hashed.
					SpeechLog.Write($"LocalSpeech: {language} open failed on files trusted by their marker; every file hashed");
					check = await CacheAsync(model, useMarker: false, cancellation).ConfigureAwait(false);
					filesTime = total.Elapsed;
					after = ", after a failed open";
					opened = await OpenAsync(check.Directory, language, false, cancellation).ConfigureAwait(false);
				}
				var openedAt = total.Elapsed;
				// The engine is installed only while this preparation is still the latest.
				// Otherwise opened stays set and the finally closes it.
				lock (gate) if (generation == ticket && !cancellation.IsCancellationRequested) { current = opened; opened = null; ready = true; }
				trusted = check.Trusted;
				from = $" (files: {check.How} {SpeechLog.Ms(filesTime)} ms{check.Split}, open {SpeechLog.Ms(openedAt - filesTime)} ms{after})";
			}
			catch (Exception failure) { ready = false; if (failure is not OperationCanceledException) SpeechLog.Write($"LocalSpeech: {language} preparation failed ({(failure as ModelDownloadException)?.Kind ?? failure.GetType().Name})"); }
			finally
			{
				// The ticket is cleared only if no newer preparation has taken it.
				lock (gate) if (downloadTicket == ticket) downloadTicket = null;
				// An open given up while it was running still owns native memory, so the result goes back rather than waiting for a collection to reach it.
				if (opened != null) await opened.CloseAsync().ConfigureAwait(false);
			}
		}

		lock (gate)
		{
			if (generation != ticket || cancellation.IsCancellationRequested) return;
			if (ready) retryAfter.Remove(language);
			else retryAfter[language] = DateTime.UtcNow + backoff;
			SetStatus($"{language}:{(ready ? "ready" : "failed")}");
			SpeechLog.Write($"LocalSpeech: {status} {SpeechLog.Ms(total.Elapsed)} ms{from}");
			// Files taken on the marker's word are hashed afterwards, in the background.
			if (ready) CheckAfterReady(language, model.Revision, directory!, restored, trusted);
		}
	}

	private async Task<EngineSlot> OpenAsync(string directory, string language, bool guardsOpen, CancellationToken cancellation)
	{
		// The open is real work a cancellation can stop at its start, so a superseded preparation does not open at all.
		cancellation.ThrowIfCancellationRequested();
		// LongRunning keeps a slow native open off the pool's worker threads. With
		// CancellationToken.None, an open that has started always runs to its end.
		return await Task.Factory.StartNew(() =>
		{
			// Begin and End bracket the open, so background hashing and a kept engine's expiry
			// wait while an open or decode runs.
			activity.Begin();
			try
			{
				// The quarantine wraps only the open, not the hash before it, so a model that crashes the process cannot be declared intact: the next run finds it unfinished and reads every byte.
				if (guardsOpen) ModelMarker.BeginOpen(directory);
				var engine = open(directory, language);
				// If the open throws, EndOpen is skipped and the directory stays marked
				// unfinished. The next CacheAsync then ignores the marker, hashes every file and
				// clears the mark.
				if (guardsOpen) ModelMarker.EndOpen(directory);
				return new EngineSlot(language, directory, engine, activity);
			}
			finally { activity.End(); }
		}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
	}

	private static bool SamePath(string a, string b) =>
		string.Equals(
			Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
			Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
			OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

	private static async Task Quietly(Task task)
	{
		try { await task.ConfigureAwait(false); } catch { }
	}

	private async Task<Check> CacheAsync(SpeechModel model, bool useMarker, CancellationToken cancellation)
	{
		var directory = catalog.DirectoryOf(model)!;
		cancellation.ThrowIfCancellationRequested();
		Directory.CreateDirectory(directory);
		// A directory left mid-open by an earlier run ignores its marker for every file, so all of
		// them are hashed.
		bool interrupted = ModelMarker.OpenInterrupted(directory);
		var marker = ModelMarker.Read(directory);
		var stamps = new Dictionary<string, ModelMarker.Stamp>();
		var trusted = new List<ModelFile>();
		var missing = new List<ModelFile>();
		bool hashed = false;
		foreach (var file in model.Files)
		{
			cancellation.ThrowIfCancellationRequested();
			var path = Path.Combine(directory, file.Name);
			// The marker vouches for a file only for this revision and path. Such files are listed
			// as trusted so they can be hashed later, in the background.
			if (useMarker && !interrupted && marker?.TrustedStamp(file, model.Revision, path) is { } markerStamp)
			{
				trusted.Add(file);
				stamps[file.Name] = markerStamp;
				continue;
			}
			var verified = await VerifyAsync(path, file, cancellation).ConfigureAwait(false);
			if (verified != null)
			{
				hashed = true;
				if (verified.Stamp is { } hashedStamp) stamps[file.Name] = hashedStamp;
			}
			else missing.Add(file);
		}
		var split = "";
		if (missing.Count > 0)
		{
			var asked = missing.ToList();
			var fetched = new Dictionary<string, ModelMarker.Stamp?>();
			int networkMs = 0;
			int verifyMs = 0;
			// There are at most two fetch rounds, and the second asks only for files the first
			// returned nothing for. For example, three missing with two fetched leaves one for the
			// second round.
			for (int attempt = 0; attempt < 2 && asked.Count > 0; attempt++)
			{
				var result = await downloads.FetchAsync(model, asked, directory, cancellation).ConfigureAwait(false);
				cancellation.ThrowIfCancellationRequested();
				foreach (var (name, fetchedStamp) in result.Stamps) fetched[name] = fetchedStamp;
				networkMs += result.NetworkMs;
				verifyMs += result.VerifyMs;
				asked = asked.Where(f => !fetched.ContainsKey(f.Name)).ToList();
			}
			if (asked.Count > 0) throw new ModelDownloadException("network");
			foreach (var file in missing)
			{
				// A fetched file gets a stamp only while it still matches the one the download
				// reported, so a file changed since it landed is hashed next time.
				if (fetched.TryGetValue(file.Name, out var landed) && landed != null && ModelMarker.Stamp.Of(Path.Combine(directory, file.Name)) == landed)
					stamps[file.Name] = landed;
			}
			split = $", network {networkMs} ms, verify {verifyMs} ms";
		}
		var written = new ModelMarker
		{
			Revision = model.Revision,
			Files = model.Files.Where(f => stamps.ContainsKey(f.Name)).Select(f => new ModelMarker.Entry(f.Name, f.Sha256, stamps[f.Name])).ToList(),
		};
		if (!written.SameAs(marker)) written.TryWrite(directory);
		// Every file was hashed in this pass, so the unfinished-open mark can be cleared.
		if (interrupted) ModelMarker.EndOpen(directory);
		// How reports the strongest step taken: a download outranks hashing, and hashing outranks
		// the marker.
		return new Check(directory, trusted, missing.Count > 0 ? "downloaded" : hashed ? "hashed" : "marker", interrupted, split);
	}

	internal static async Task<Verified?> VerifyAsync(string path, ModelFile file, CancellationToken cancellation)
	{
		var info = new FileInfo(path);
		// A missing file, a directory or a wrong size counts as missing without being read, and
		// goes to download.
		if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0 || info.Length != file.Bytes) return null;
		var before = ModelMarker.Stamp.Of(path);
		string hash;
		try { hash = await HashFileAsync(path, null, cancellation).ConfigureAwait(false); }
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null; }
		if (hash != file.Sha256) return null;
		var after = ModelMarker.Stamp.Of(path);
		// A stamp is returned only if the file was unchanged across the hash. A file that changed
		// is verified now but not recorded.
		return new Verified(before != null && before == after ? before : null);
	}

	internal static async Task<string> HashFileAsync(string path, Func<CancellationToken, Task>? pause, CancellationToken cancellation)
	{
		using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		// FileShare.Delete lets the file be deleted while it is being read.
		await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
		var buffer = new byte[1 << 20];
		while (true)
		{
			// The pause runs before each 1 MiB chunk. The background check passes the wait for
			// quiet here, so its hashing yields to decoding.
			if (pause != null) await pause(cancellation).ConfigureAwait(false);
			cancellation.ThrowIfCancellationRequested();
			int read = await stream.ReadAsync(buffer.AsMemory(), cancellation).ConfigureAwait(false);
			if (read == 0) break;
			hasher.AppendData(buffer, 0, read);
		}
		// The result is lowercase hex and is compared ordinally with the catalog's Sha256, so that
		// value must be lowercase hex too.
		return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
	}

	private CancellationTokenSource? backgroundCheck;

	private void CheckAfterReady(string language, string revision, string directory, bool restored, List<ModelFile> trusted)
	{
		if (!restored)
		{
			// A ready open that trusted nothing hashed every file, so its revision counts as
			// checked. A restored engine changes none of this.
			if (trusted.Count == 0) { checkedRevisions.Add(revision); uncheckedFiles.Remove(revision); }
			else if (!checkedRevisions.Contains(revision)) uncheckedFiles[revision] = trusted;
		}
		if (!uncheckedFiles.TryGetValue(revision, out var files) || checkedRevisions.Contains(revision)) return;
		// A check already running is answered: one read per model is all this takes, but two walking the same files at once would read them twice.
		backgroundCheck?.Cancel();
		var check = new CancellationTokenSource();
		backgroundCheck = check;
		var previous = chain;
		chain = Task.Run(async () =>
		{
			await Quietly(previous).ConfigureAwait(false);
			await BackgroundCheckAsync(language, revision, directory, files, check.Token).ConfigureAwait(false);
		}, CancellationToken.None);
	}

	private async Task BackgroundCheckAsync(string language, string revision, string directory, List<ModelFile> files, CancellationToken cancellation)
	{
		var watch = Stopwatch.StartNew();
		bool ok = true;
		// A cancellation returns without touching the bookkeeping. The files stay unchecked and
		// are queued again the next time the model is ready.
		try
		{
			foreach (var file in files)
			{
				var hash = await HashFileAsync(Path.Combine(directory, file.Name),
					activity.WaitUntilQuietAsync, cancellation).ConfigureAwait(false);
				if (hash != file.Sha256) { ok = false; break; }
			}
		}
		catch (OperationCanceledException) { return; }
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { ok = false; }
		// Removing the marker on a mismatch or a read error makes the next load hash every file.
		if (!ok) ModelMarker.Remove(directory);
		SpeechLog.Write($"LocalSpeech: {language} background check {(ok ? "ok" : "found a mismatch, marker removed")} {SpeechLog.Ms(watch.Elapsed)} ms");
		// Only what is carried over to a switch is answered, and it is looked up again after the check, since it may have been let go by the time it finishes.
		EngineSlot? drop = null;
		lock (gate)
		{
			uncheckedFiles.Remove(revision);
			if (ok) { checkedRevisions.Add(revision); return; }
			checkedRevisions.Remove(revision);
			if (kept is { } held && SamePath(held.Slot.Directory, directory)) { drop = held.Slot; kept = null; keptExpiry?.Cancel(); }
		}
		if (drop != null)
		{
			await drop.CloseAsync().ConfigureAwait(false);
			SpeechLog.Write("LocalSpeech: previous engine closed (its files changed)");
		}
		try { await activity.WaitUntilQuietAsync(cancellation).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
		lock (gate)
		{
			// The model is prepared again only while the same model and revision is still selected
			// and ready; anything else has already replaced it.
			if (shut || selected is not { } chosen || catalog[chosen]?.Revision != revision || status != chosen + ":ready") return;
			SpeechLog.Write($"LocalSpeech: {chosen} prepared again (its files changed)");
			// Passing false for keep closes the engine opened from the changed files instead of
			// keeping it.
			Start(chosen, cooling: false, false);
		}
	}

	public string DownloadModel(string model)
	{
		lock (gate)
		{
			// No download starts while shut or during a delete.
			var entry = shut || deleting ? null : catalog[model];
			if (entry == null || !available(model)) return "unavailable";
			if (selected == model)
			{
				if (status == model + ":ready") return "unavailable";
				if (status == model + ":failed")
				{
					if (downloadTicket == generation && downloads.IsWaiting(model)) downloads.RetryNow(model);
					else
					{
						retryAfter.Remove(model);
						Start(model, false, keepsEngines);
					}
					SpeechLog.Write($"LocalSpeech: {model} tried again (asked)");
					return "started";
				}
				// For the selected model still preparing, this reports started only while its
				// files are still to come.
				return downloads.IsActive(model) || !catalog.IsOnDisk(model) ? "started" : "unavailable";
			}
			if (userDownloads.ContainsKey(model))
			{
				if (downloads.IsWaiting(model)) downloads.RetryNow(model);
				return "started";
			}
			if (catalog.IsOnDisk(model) && !downloads.IsActive(model)) return "unavailable";
			var stop = new CancellationTokenSource();
			var run = new TaskCompletionSource();
			// The entry is added before the task starts, so a second request sees it. The task
			// completes run in its finally, so nothing awaiting run waits forever.
			userDownloads[model] = (stop, run.Task);
			_ = Task.Run(async () =>
			{
				try { await UserDownloadAsync(model, entry, stop); }
				finally { run.TrySetResult(); }
			}, CancellationToken.None);
			return "started";
		}
	}

	public string StopModelDownload(string model)
	{
		CancellationTokenSource stop;
		lock (gate)
		{
			// The selected model's download belongs to its preparation and is not stopped here.
			if (selected == model || !userDownloads.TryGetValue(model, out var running)) return "unavailable";
			stop = running.Stop;
		}
		// The source may already have been disposed by its finished task.
		try { stop.Cancel(); } catch (ObjectDisposedException) { }
		SpeechLog.Write($"LocalSpeech: {model} download stopped (asked)");
		return "stopped";
	}

	private async Task UserDownloadAsync(string model, SpeechModel entry, CancellationTokenSource stop)
	{
		var watch = Stopwatch.StartNew();
		SpeechLog.Write($"LocalSpeech: {model} download started (asked)");
		try
		{
			var check = await CacheAsync(entry, trustMarker, stop.Token).ConfigureAwait(false);
			SpeechLog.Write($"LocalSpeech: {model} downloaded (asked, files: {check.How} {SpeechLog.Ms(watch.Elapsed)} ms{check.Split})");
		}
		catch (OperationCanceledException)
		{
			SpeechLog.Write($"LocalSpeech: {model} download paused (asked, its bytes kept)");
		}
		catch (Exception failure)
		{
			SpeechLog.Write($"LocalSpeech: {model} download failed (asked, {(failure as ModelDownloadException)?.Kind ?? failure.GetType().Name})");
		}
		finally
		{
			lock (gate)
			{
				// The entry is removed only while it still belongs to this run.
				if (userDownloads.TryGetValue(model, out var running) && running.Stop == stop) userDownloads.Remove(model);
			}
			stop.Dispose();
		}
	}

	private async Task StopUserDownloadsAsync(Func<string, bool> matches)
	{
		List<(CancellationTokenSource Stop, Task Run)> stopping;
		lock (gate) stopping = userDownloads.Where(p => matches(p.Key)).Select(p => p.Value).ToList();
		foreach (var (stop, _) in stopping)
		{
			try { stop.Cancel(); } catch (ObjectDisposedException) { }
		}
		foreach (var (_, run) in stopping) await Quietly(run).ConfigureAwait(false);
	}

	private void ScheduleKeptExpiry(long id)
	{
		keptExpiry?.Cancel();
		var stop = new CancellationTokenSource();
		keptExpiry = stop;
		_ = Task.Run(async () =>
		{
			try
			{
				await Task.Delay(keepFor, stop.Token).ConfigureAwait(false);
				// The wait on zero is not armed until the delay ends, so every decode still queued on the engine finishes before its weights are given back.
				await activity.WaitUntilQuietAsync(stop.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) { return; }
			EngineSlot? drop = null;
			// The engine is closed only if it is still the kept one this timer was started for.
			lock (gate) if (kept is { } held && held.Id == id) { drop = held.Slot; kept = null; }
			if (drop == null) return;
			await drop.CloseAsync().ConfigureAwait(false);
			SpeechLog.Write($"LocalSpeech: previous engine closed (kept {Math.Round(keepFor.TotalSeconds)} s)");
		}, CancellationToken.None);
	}

	// A running download's status is taken from its progress rather than from polling, so the indicator in settings reads one thing.
	private void Downloaded(ModelProgress progress)
	{
		lock (gate)
			if (downloadTicket == generation && selected == progress.Model)
				if (progress.State is ModelProgressState.Downloading or ModelProgressState.Verifying) { if (status == progress.Model + ":failed") SetStatus(progress.Model + ":preparing"); }
				else if (progress.State == ModelProgressState.Waiting && status == progress.Model + ":preparing") SetStatus(progress.Model + ":failed");
		try { ModelProgressChanged?.Invoke(progress); } catch { }
	}

	/// <summary>
	/// This marks a dictation pending so background work waits. Every TranscribeAsync ends one in
	/// its finally, even when it returns early.
	/// </summary>
	public void Prewarm(string model, IReadOnlyList<string> languages) => activity.DictationPending();
	public void CancelPrewarm() => activity.DictationEnded();

	public async Task<string?> TranscribeAsync(float[] samples, string model, CancellationToken cancellation = default)
	{
		var decoded = await TranscribeAsync(samples, model, [], [], cancellation: cancellation).ConfigureAwait(false);
		return decoded?.Text is { Length: > 0 } text ? text : null;
	}

	// The hints are one combined string each, with its own lines folded into a space, since no line break is sent and would splice the last words of one line into the first of the next; the deadline (at least 1 ms) is a budget for the decode.
	public async Task<LocalTranscript?> TranscribeAsync(float[] samples, string model, IReadOnlyList<string> languages, IReadOnlyList<string> hints, int? deadlineMs = null, CancellationToken cancellation = default)
	{
		try
		{
			EngineSlot slot;
			long ticket;
			lock (gate)
			{
				// Every state that is not ready returns null instead of throwing.
				if (shut || cancellation.IsCancellationRequested || samples.Length == 0 || selected != model || status != model + ":ready" || current == null) return null;
				slot = current;
				ticket = generation;
			}
			// A deadline asked of an engine that cannot keep one yields null instead of an
			// unbounded decode.
			if (deadlineMs != null && !slot.HasDeadline) return null;
		// Only codes of two or three lowercase letters are kept: "en" and "deu" pass, while "EN"
		// and "en-US" are dropped.
		var chosen = languages.Where(l => LanguageCode().IsMatch(l)).ToList();
		// For example, "foo\r\nbar" becomes "foo bar", and a hint left empty is dropped.
		var text = hints.Select(h => string.Join(' ', h.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim()).Where(t => t.Length > 0).ToList();
			// A deadline of zero or below is raised to 1 ms.
			var decoded = await slot.DecodeAsync(samples, chosen, text, deadlineMs is null ? null : Math.Max(1, deadlineMs.Value), cancellation).ConfigureAwait(false);
			// Accepting the result only after nothing has been asked since drops an answer the user has already moved on from.
			lock (gate) return cancellation.IsCancellationRequested || generation != ticket ? null : decoded;
		}
		catch (OperationCanceledException) { return null; }
		finally { activity.DictationEnded(); }
	}

	// No internal or non-public language name goes past the boundary.
	[GeneratedRegex("^[a-z]{2,3}$")]
	private static partial Regex LanguageCode();

	private async Task<bool> WaitForIdleAsync()
	{
		var deadline = DateTime.UtcNow + DeleteWait;
		while (true)
		{
			Func<bool> idle;
			lock (gate) { if (shut) return false; idle = dictationIdle; }
			// This polls every 100 ms, so the 5 s DeleteWait makes about 50 checks. The idle
			// callback runs outside the lock, and a shutdown ends the wait as not idle.
			if (idle() && activity.IsQuiet) return true;
			if (DateTime.UtcNow >= deadline) return false;
			await Task.Delay(100).ConfigureAwait(false);
		}
	}

	public async Task<IReadOnlyList<LocalModel>?> DeleteModelsAsync()
	{
		lock (gate)
		{
			// deleteRunning refuses overlapping deletes from the start. deleting is set only once
			// removal begins, and only it defers Prepare.
			if (shut || deleteRunning) return null;
			deleteRunning = true;
		}
		try
		{
			if (!await WaitForIdleAsync().ConfigureAwait(false))
			{
				SpeechLog.Write("LocalSpeech: downloaded models not deleted (a dictation runs)");
				return null;
			}

			var slots = new List<EngineSlot>();
			Task pending;
			lock (gate)
			{
				if (shut) return null;
				// Ordered before the disposal below, so an open that started for the model just selected is cancelled rather than finishing and being declared intact.
				preparation?.Cancel();
				backgroundCheck?.Cancel();
				keptExpiry?.Cancel();
				generation++;
				selected = null;
				SetStatus("automatic");
				downloadTicket = null;
				retryAfter.Clear();
				checkedRevisions.Clear();
				uncheckedFiles.Clear();
				deleting = true;
				if (current != null) slots.Add(current);
				if (kept is { } held) slots.Add(held.Slot);
				current = null;
				kept = null;
				pending = chain;
			}
			// The queued preparation or check finishes first, then downloads stop and are
			// discarded, then engines close, and only then are files removed.
			await Quietly(pending).ConfigureAwait(false);
			await StopUserDownloadsAsync(_ => true).ConfigureAwait(false);
			await downloads.DiscardAllAsync().ConfigureAwait(false);
			foreach (var slot in slots) await slot.CloseAsync().ConfigureAwait(false);
			// A pass over the models directory as it is now rather than the snapshot above.
			var removed = await Task.Run(() => ModelStorage.DeleteAll(catalog.Root)).ConfigureAwait(false);
			SpeechLog.Write(removed.LogLine);
			FinishDelete();
			// What is there now, so the sizes shown reach zero with what was deleted.
			return ModelSizes();
		}
		finally { lock (gate) deleteRunning = false; }
	}

	// Sweeps the model's whole directory rather than only its files, so a partial download or a stray leftover is removed too.
	public async Task<IReadOnlyList<LocalModel>?> DeleteModelAsync(string model)
	{
		lock (gate)
		{
			if (shut || deleteRunning || deleting) return null;
			deleteRunning = true;
		}
		try
		{
			var entry = catalog[model];
			// For a model it does not offer there is nothing to delete, and sizes are returned
			// unchanged.
			if (entry == null || !available(model)) return ModelSizes();
			if (!await WaitForIdleAsync().ConfigureAwait(false))
			{
				SpeechLog.Write($"LocalSpeech: {model} not deleted (a dictation runs)");
				return null;
			}
			var directory = catalog.DirectoryOf(entry)!;
			EngineSlot? kept = null;
			lock (gate)
			{
				if (shut) return null;
				// A model that is selected or downloading is refused instead of waited for.
				if (selected == model || downloads.IsActive(model) || userDownloads.ContainsKey(model))
				{
					SpeechLog.Write($"LocalSpeech: {model} not deleted ({(selected == model ? "in use" : "downloading")})");
					return null;
				}
				deleting = true;
				if (this.kept is { } held && SamePath(held.Slot.Directory, directory)) { kept = held.Slot; this.kept = null; keptExpiry?.Cancel(); }
			}
			if (kept != null)
			{
				await kept.CloseAsync().ConfigureAwait(false);
				SpeechLog.Write($"LocalSpeech: previous engine closed ({model} deleted)");
			}
			await downloads.DiscardAsync(model).ConfigureAwait(false);
			lock (gate)
			{
				// These are cleared so a reinstalled copy is not treated as already checked.
				checkedRevisions.Remove(entry.Revision);
				uncheckedFiles.Remove(entry.Revision);
				retryAfter.Remove(model);
			}
			var result = await Task.Run(() => ModelStorage.DeleteFolder(directory)).ConfigureAwait(false);
			SpeechLog.Write($"LocalSpeech: {model} deleted ({ModelStorage.Megabytes(result.Bytes)} MB{(result.Failed > 0 ? ", could not be removed" : "")})");
			FinishDelete();
			return ModelSizes();
		}
		finally { lock (gate) deleteRunning = false; }
	}

	private void FinishDelete()
	{
		lock (gate)
		{
			deleting = false;
			if (!deferredPrepare.Ready) return;
			var deferred = deferredPrepare.Language;
			deferredPrepare = default;
			// This runs under the gate, and Prepare takes the same lock again, which is allowed
			// because locks re-enter. The deferral is cleared first.
			Prepare(deferred);
		}
	}

	public async Task ShutdownAsync()
	{
		var slots = new List<EngineSlot>();
		Task pending;
		lock (gate)
		{
			// Only the first call cancels and raises the generation. A later call still collects
			// whatever engines remain.
			if (!shut) { shut = true; generation++; selected = null; SetStatus("automatic"); preparation?.Cancel(); backgroundCheck?.Cancel(); keptExpiry?.Cancel(); downloadTicket = null; }
			if (current != null) slots.Add(current);
			if (kept is { } held) slots.Add(held.Slot);
			current = null;
			kept = null;
			pending = chain;
		}
		// User downloads are cancelled before downloads pause. Their tasks and the chain are then
		// awaited, and engines close last.
		lock (gate) { foreach (var (stop, _) in userDownloads.Values) { try { stop.Cancel(); } catch (ObjectDisposedException) { } } }
		await downloads.PauseAsync(ownsDownloads).ConfigureAwait(false);
		await StopUserDownloadsAsync(_ => true).ConfigureAwait(false);
		await Quietly(pending).ConfigureAwait(false);
		foreach (var slot in slots) await slot.CloseAsync().ConfigureAwait(false);
	}

	public async ValueTask DisposeAsync()
	{
		await ShutdownAsync().ConfigureAwait(false);
		downloads.ProgressChanged -= Downloaded;
		if (ownsDownloads) await downloads.DisposeAsync().ConfigureAwait(false);
	}
}
