namespace Selnerex.Speech;

using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

/// <summary>
/// One download per model, shared by every caller in this process.
/// Single-flight: Files wanted by concurrent callers are fetched once, waiters
/// join the run in flight, and pausing the model stops the run and cancels them
/// all. The first caller's destination directory wins - models always resolve
/// to the same place.
/// </summary>
public sealed class ModelDownloads : IAsyncDisposable
{
	private readonly object gate = new();
	private readonly Dictionary<string, Entry> entries = [];
	private readonly DownloadEnvironment environment;
	private readonly IDisposable? ownedTransport;
	private readonly Dictionary<string, ModelProgress> last = [];
	private long runs, waiterIds;
	private bool closed;

	/// <summary>
	/// The variable name is logged only when the count differs from 4.
	/// </summary>
	public ModelDownloads(HttpMessageHandler? handler = null)
		: this(new HttpModelTransport(handler), ModelDownloadSettings.FromEnvironment(), new DownloadTimings(), null, null) =>
		SpeechLog.Write($"LocalSpeech: model downloads use up to {environment.Settings.Connections} connection(s) per file" +
			(environment.Settings.Connections == ModelDownloadSettings.DefaultConnections ? "" : " (SDR_DL_CONNECTIONS)"));

	internal ModelDownloads(IModelTransport transport, ModelDownloadSettings settings, DownloadTimings timings,
		Func<string, long?>? freeSpace, Func<bool>? networkAvailable)
	{
		ownedTransport = transport as IDisposable;
		environment = new DownloadEnvironment(transport, settings, timings,
			freeSpace ?? FreeSpace, networkAvailable ?? HttpModelTransport.NetworkAvailable,
			Received);
		NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
	}

	/// <summary>Progress for all models, including pause, cancellation and failure.</summary>
	public event Action<ModelProgress>? ProgressChanged;

	/// <summary>Last known progress per model, for surfaces that attach afterwards.</summary>
	public IReadOnlyDictionary<string, ModelProgress> LastProgress
	{
		get
		{
			// A copy, so callers read it without holding the lock.
			lock (gate) return new Dictionary<string, ModelProgress>(last);
		}
	}

	/// <summary>Ensures every weight and tokenizer file of a model is downloaded and verified.</summary>
	public async Task DownloadAsync(ModelCatalog catalog, string key, CancellationToken cancellation = default)
	{
		SpeechModel model = catalog[key] ?? throw new ArgumentException("unknown model", nameof(key));
		string directory = catalog.DirectoryOf(model);
		Directory.CreateDirectory(directory);
		List<ModelFile> needed = [];
		// A null verification result marks the file as needed.
		foreach (ModelFile file in model.Files)
			if (await LocalSpeech.VerifyAsync(Path.Combine(directory, file.Name), file, cancellation).ConfigureAwait(false) == null)
				needed.Add(file);
		if (needed.Count > 0) await FetchAsync(model, needed, directory, cancellation).ConfigureAwait(false);
	}

	/// <summary>Fetches Files into a directory as part of the model's run in flight.</summary>
	internal async Task<ModelDownloadResult> FetchAsync(SpeechModel model, IReadOnlyList<ModelFile> files,
		string directory, CancellationToken cancellation)
	{
		// Nothing to fetch gives a default result, with no entry created.
		if (files.Count == 0) return new();
		// Stop completes waiters while holding gate. Asynchronous continuations keep callers' code
		// from running inside that lock.
		TaskCompletionSource<ModelDownloadResult> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
		Entry entry;
		long id;
		lock (gate)
		{
			if (closed) throw new OperationCanceledException();
			// Entries are keyed by revision, so one model name can have several entries. The
			// directory from the first caller is used for all later ones.
			if (!entries.TryGetValue(model.Revision, out Entry? found))
			{
				found = new Entry(new ModelDownloadJob(ModelDownloadSpec.Of(model), directory, environment));
				entries[model.Revision] = found;
			}
			entry = found;
			// Checked inside the lock and before the waiter is registered, so a cancelled caller
			// leaves no waiter behind.
			cancellation.ThrowIfCancellationRequested();
			entry.Job.Want(files);
			id = ++waiterIds;
			entry.Waiters[id] = waiter;
			if (entry.Run == null) StartRun(entry);
		}
		using CancellationTokenRegistration registration =
			cancellation.Register(() => Leave(entry, id));
		// Cancelling the token runs Leave, at once if it is already cancelled. Leave finds nothing
		// once Finish has taken the waiter.
		return await waiter.Task.ConfigureAwait(false);
	}

	/// <summary>Retries every active job of a model at once.</summary>
	public void RetryNow(string model)
	{
		List<ModelDownloadJob> jobs;
		lock (gate)
			jobs = [.. entries.Values.Where(e => e.Job.Spec.Model == model && e.Run != null).Select(e => e.Job)];
		foreach (ModelDownloadJob job in jobs) job.RetryNow("a prepare");
	}

	/// <summary>True while a wanted job waits to connect again.</summary>
	public bool IsWaiting(string model)
	{
		lock (gate)
			return entries.Values.Any(e => e.Job.Spec.Model == model && e.Run != null &&
				e.Job.State == ModelProgressState.Waiting);
	}

	/// <summary>True while the model is downloading or waiting.</summary>
	public bool IsActive(string model)
	{
		lock (gate) return entries.Values.Any(e => e.Job.Spec.Model == model && e.Run != null);
	}

	/// <summary>True while bytes move or the runner is about to connect.</summary>
	public bool IsTransferring
	{
		get
		{
			lock (gate)
				return entries.Values.Any(e => e.Run != null &&
					e.Job.State is ModelProgressState.Connecting or ModelProgressState.Downloading);
		}
	}

	/// <summary>Pauses every in-flight download at its current byte count and refuses new ones.</summary>
	public Task PauseAllAsync() => PauseAsync(close: true);

	internal async Task PauseAsync(bool close)
	{
		List<Task> stopping = [];
		lock (gate)
		{
			// A pause without close never reopens a closed instance, which keeps refusing
			// FetchAsync.
			closed |= close;
			foreach (Entry entry in entries.Values)
			{
				// Entries already stopped whose run has not yet ended are awaited too.
				Task? task = Stop(entry);
				if (task != null) stopping.Add(task);
				else if (entry.Stopping is Task running) stopping.Add(running);
			}
		}
		await WhenAllQuietly(stopping).ConfigureAwait(false);
	}

	/// <summary>Stops and forgets downloads so the next start begins clean.</summary>
	public Task DiscardAllAsync() => DiscardAsync(_ => true);
	public Task DiscardAsync(string model) => DiscardAsync(m => m == model);

	private async Task DiscardAsync(Func<string, bool> matches)
	{
		List<Task> stopping = [];
		List<(string Model, long Total)> models = [];
		lock (gate)
			foreach (KeyValuePair<string, Entry> item in entries.ToList())
			{
				(string key, Entry entry) = item;
				if (!matches(entry.Job.Spec.Model)) continue;
				Task? task = Stop(entry);
				if (task != null) stopping.Add(task);
				if (entry.Stopping is Task running) stopping.Add(running);
				models.Add((entry.Job.Spec.Model, entry.Job.Spec.TotalBytes));
				// Dropping the entry makes the next FetchAsync build a new job.
				entries.Remove(key);
			}
		await WhenAllQuietly(stopping).ConfigureAwait(false);
		// Sent after the stopped runs have ended, so this zero-byte Paused report comes after
		// their own reports.
		foreach ((string model, long total) in models)
			Received(new ModelProgress(model, 0, total, ModelProgressState.Paused));
	}

	public async ValueTask DisposeAsync()
	{
		// Unsubscribed before pausing so a network change cannot retry jobs during shutdown. The
		// static event also keeps this instance alive until here.
		NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
		await PauseAllAsync().ConfigureAwait(false);
		// Disposed only after every run has stopped.
		ownedTransport?.Dispose();
	}

	private void StartRun(Entry entry)
	{
		long id = ++runs;
		entry.RunId = id;
		CancellationTokenSource stop = new();
		entry.RunStop = stop;
		Task? previous = entry.Stopping;
		entry.Run = Task.Run(async () =>
		{
			// A restarted run first waits for the stopped one to end, so two runs of the same job
			// never work at once.
			if (previous != null)
			{
				try
				{
					await previous.ConfigureAwait(false);
				}
				catch
				{
					// The stopped run reported its own failure.
				}
			}
			ModelDownloadResult? result = null;
			Exception? failure = null;
			try
			{
				result = await entry.Job.RunAsync(stop.Token).ConfigureAwait(false);
			}
			catch (Exception problem)
			{
				failure = problem;
			}
			Finish(entry, id, result, failure);
		}, CancellationToken.None);
	}

	private void Finish(Entry entry, long id, ModelDownloadResult? result, Exception? failure)
	{
		List<TaskCompletionSource<ModelDownloadResult>> waiters;
		lock (gate)
		{
			// A run that was stopped, or replaced by a newer run, finishes here too. The id and
			// null checks keep it from completing waiters that now belong to another run.
			if (entry.RunId != id || entry.Run == null) return;
			entry.Run = null;
			entry.RunStop?.Dispose();
			entry.RunStop = null;
			waiters = [.. entry.Waiters.Values];
			entry.Waiters.Clear();
		}
		// A run that ended with neither result nor error counts as cancelled for every waiter.
		foreach (TaskCompletionSource<ModelDownloadResult> waiter in waiters)
			if (result != null) waiter.TrySetResult(result);
			else if (failure is OperationCanceledException || failure == null) waiter.TrySetCanceled();
			else waiter.TrySetException(failure);
	}

	private static Task? Stop(Entry entry)
	{
		List<TaskCompletionSource<ModelDownloadResult>> waiters = [.. entry.Waiters.Values];
		entry.Waiters.Clear();
		foreach (TaskCompletionSource<ModelDownloadResult> waiter in waiters) waiter.TrySetCanceled();
		if (entry.Run is not Task run) return null;
		entry.RunStop?.Cancel();
		// Kept so the next StartRun waits for this run and PauseAsync can await it.
		entry.Stopping = run;
		entry.Run = null;
		entry.RunStop = null;
		return run;
	}

	private void Leave(Entry entry, long id)
	{
		TaskCompletionSource<ModelDownloadResult>? waiter;
		lock (gate)
		{
			if (!entry.Waiters.Remove(id, out waiter)) return;
			// When the last waiter leaves, nobody wants the result, so the run is stopped rather
			// than left downloading.
			if (entry.Waiters.Count == 0) Stop(entry);
		}
		waiter.TrySetCanceled();
	}

	private void Received(ModelProgress progress)
	{
		// last is updated first, so LastProgress already holds this report when handlers run, and
		// handlers run outside gate.
		lock (gate) last[progress.Model] = progress;
		try
		{
			ProgressChanged?.Invoke(progress);
		}
		catch
		{
			// A UI event handler must not fail a download in mid-write.
		}
	}

	private void NetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
	{
		// Only regaining the network matters, and only Waiting jobs with a live run are retried.
		if (!e.IsAvailable) return;
		List<ModelDownloadJob> jobs;
		lock (gate)
			jobs = [.. entries.Values.Where(x => x.Run != null &&
				x.Job.State == ModelProgressState.Waiting).Select(x => x.Job)];
		foreach (ModelDownloadJob job in jobs) job.RetryNow("network back");
	}

	private static async Task WhenAllQuietly(IEnumerable<Task> tasks)
	{
		foreach (Task task in tasks)
			try
			{
				await task.ConfigureAwait(false);
			}
			catch
			{
				// A stopped run reports its own state and terminal result.
			}
	}

	internal static long? FreeSpace(string path)
	{
		try
		{
			string? root = Path.GetPathRoot(Path.GetFullPath(path));
			// Null means free space is unknown, also when the path has no root or the drive cannot
			// be read.
			return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
		{
			return null;
		}
	}

	/// <summary>One download per model, shared by callers of <see cref="FetchAsync"/>.</summary>
	private sealed class Entry(ModelDownloadJob job)
	{
		public readonly ModelDownloadJob Job = job;
		public readonly Dictionary<long, TaskCompletionSource<ModelDownloadResult>> Waiters = [];
		public Task? Run;
		public CancellationTokenSource? RunStop;
		public long RunId;
		public Task? Stopping;
	}
}

/// <summary>
/// Where a model comes from. The huggingface.co URL is the default; configured
/// HTTPS mirrors are listed in order, and huggingface.co is always included.
/// </summary>
internal sealed record ModelSource(Uri? Mirror, int Number)
{
	public static readonly ModelSource HuggingFace = new(null, 0);
	/// <summary>
	/// Joined with repo/resolve/revision/file. Mirrors take repo/revision/file. File names are
	/// fully escaped, so a/b.bin becomes a%2Fb.bin.
	/// </summary>
	public static readonly Uri HuggingFaceBase = new("https://huggingface.co/");

	public bool IsHuggingFace => Mirror is null;

	/// <summary>URL of a tree path on this source: file under a repository.</summary>
	public Uri Url(string repo, string revision, string file) => Mirror is not null
		? new Uri($"{Mirror.AbsoluteUri.TrimEnd('/')}/{repo}/{revision}/{Uri.EscapeDataString(file)}")
		: new Uri(HuggingFaceBase, $"{repo}/resolve/{revision}/{Uri.EscapeDataString(file)}");

	/// <summary>Layer name in the transfer log; huggingface for HuggingFace.</summary>
	public string LogKind => Mirror is null ? "huggingface" : $"mirror {Number}";

	public static List<ModelSource> List(IReadOnlyList<string>? entries)
	{
		List<ModelSource> sources = [];
		// Mirrors are numbered from 1 in list order, and huggingface.co keeps 0.
		int number = 0;
		foreach (string raw in entries ?? [])
		{
			string word = raw.Trim();
			// Where "huggingface" appears sets its place: [mirror, huggingface, mirror] yields
			// mirror 1, huggingface, mirror 2.
			if (word == "huggingface")
			{
				if (!sources.Contains(HuggingFace)) sources.Add(HuggingFace);
				continue;
			}
			// Only absolute HTTPS URLs with a host and no query, fragment or user info are kept.
			// Anything else is dropped silently.
			if (Uri.TryCreate(word, UriKind.Absolute, out Uri? uri) &&
				uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0 &&
				uri.Query.Length == 0 && uri.Fragment.Length == 0 && uri.UserInfo.Length == 0)
				sources.Add(new ModelSource(uri, ++number));
		}
		// Added last when not listed, so it is always a fallback.
		if (!sources.Contains(HuggingFace)) sources.Add(HuggingFace);
		return sources;
	}
}

/// <summary>Result of locating a file's bytes before transferring them.</summary>
internal sealed record ModelResolved(Uri Url, long? Size, string? ETag, double? ExpiresIn)
{
	/// <summary>Seconds until a signed URL expires; null for a permanent one.</summary>
	public static double? ExpiresInOf(Uri url)
	{
		foreach (string pair in url.Query.TrimStart('?').Split('&'))
		{
			string[] kv = pair.Split('=', 2);
			// Expires holds Unix seconds: Expires=1000 read at 900 gives 100, and a past time
			// gives a negative number.
			if (kv.Length == 2 && kv[0] == "Expires" &&
				double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
				return at - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
		return null;
	}

	/// <summary>Content identifier, pinnable next run. Quotes and a leading W/ removed, lowercased.</summary>
	public static string? CleanTag(string? tag)
	{
		string? value = tag?.Trim();
		if (string.IsNullOrEmpty(value)) return null;
		// The weak prefix goes before the quotes: W/"AbC" becomes abc.
		if (value.StartsWith("W/", StringComparison.Ordinal)) value = value[2..];
		return value.Trim('"').ToLowerInvariant();
	}
}
