/*
 * Connects the app's pipeline to the platform and the pill UI. MachineCheck spots an x64 process
 * running on ARM Windows and, at most once, offers an ARM download. PillRender draws every pill
 * state to files. SpeechAdapter passes the pipeline's recognizer calls to the local speech engine.
 * PillAdapter turns pipeline events into pill states and turns pill clicks and menu choices into
 * events and wire strings. It keeps the listening flags and live text so that level updates and a
 * 250 ms ticker can redraw without new pipeline input. It captures the dispatcher of the thread
 * that constructs it, so it must be built on the UI thread.
 */
using System.Text.Json.Nodes;
using Selnerex.Dictation;
using Selnerex.Speech;

namespace Selnerex;

public static class MachineCheck {
	public const string ArmDownload =
		"https://downloads.example/selnerex/windows/Selnerex-latest-win-arm64.exe";

	/// An x64 process on an ARM machine is Windows under emulation.
	public static bool Emulated =>
		System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
			== System.Runtime.InteropServices.Architecture.X64
		&& System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
			== System.Runtime.InteropServices.Architecture.Arm64;

	/// <summary>
	/// For an x64 process on an Arm64 OS this yields "x64 on arm64" plus the emulation note,
	/// because the enum names are lowercased.
	/// </summary>
	public static string Describe() =>
		$"{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()} on "
		+ $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}"
		+ (Emulated ? " (emulated: the ARM version is much faster here)" : "");

	/// <summary>
	/// The file's existence alone records that the notice was shown; its content is never read.
	/// </summary>
	static string Marker => System.IO.Path.Combine(Selnerex.Paths.Root, "arm-notice-shown");

	public static void OfferArmBuild(string lang) {
		// The marker is written before the dialog opens, so the notice appears at most once even
		// if the user closes it. A failed write is ignored, so in that case the notice can return
		// on the next launch.
		if (!Emulated || System.IO.File.Exists(Marker)) return;
		try {
			System.IO.Directory.CreateDirectory(Selnerex.Paths.Root);
			System.IO.File.WriteAllText(Marker, "");
		} catch (System.Exception) { }
		// Any language other than "ru" gets the English text.
		var ru = lang == "ru";
		var choice = System.Windows.MessageBox.Show(
			ru
				? "Это Selnerex для процессоров Intel и AMD, а в этом компьютере процессор ARM "
				  + "(например, Windows в Parallels на Mac или ноутбук на Snapdragon). "
				  + "Здесь Selnerex работает через эмуляцию: модели запускаются и распознают речь "
				  + "гораздо медленнее.\n\n"
				  + "Скачать версию для ARM?"
				: "This is Selnerex for Intel and AMD processors, and this PC has an ARM processor "
				  + "(Windows in Parallels on a Mac, or a Snapdragon laptop). "
				  + "Here Selnerex runs under emulation: the models start and recognize speech much more slowly.\n\n"
				  + "Download the ARM version?",
			"Selnerex", System.Windows.MessageBoxButton.YesNo,
			System.Windows.MessageBoxImage.Information);
		AppLog.Write("Machine: the ARM version " + (choice == System.Windows.MessageBoxResult.Yes ? "opened" : "declined"));
		if (choice == System.Windows.MessageBoxResult.Yes)
			Selnerex.Shell.PageView.OpenOutside(ArmDownload);
	}
}

public static class PillRender {
	// `--pill-states <dir>`: render every state to a PNG for eyes-on review, then quit.
	// No speech pill, no pipeline, no mutex contention with a running Selnerex.
	public static bool Render(string dir) =>
		Selnerex.Pill.PillRenderer.RenderStates(dir, 2d).Count > 0;
}

/// Hand the bytes to the pipeline shape we already ship; the UI never sees the native signature.
public sealed class SpeechAdapter : ILocalRecognizer {
	readonly ILocalSpeech speech;

	public SpeechAdapter(ILocalSpeech speech) => this.speech = speech;

	public string? ModelFor(IReadOnlyList<string> languages) =>
		LocalSpeechRoute.Resolve(languages, speech);

	/// <summary>
	/// Readiness is an exact string match. Model "base" is ready only while Status is "base:ready",
	/// so a status for another model counts as not ready.
	/// </summary>
	public bool IsReady(string model) => speech.Status == model + ":ready";
	public bool IsInstalled(string model) => speech.IsInstalled(model);
	public string Status => speech.Status;

	public async Task<LocalResult?> TranscribeAsync(float[] samples, string model,
		IReadOnlyList<string> languages, IReadOnlyList<string> hints, CancellationToken ct) {
		var transcript = await speech.TranscribeAsync(samples, model, languages, hints, null, ct);
		// A null transcript stays null. Otherwise the second LocalResult argument is true for
		// empty or whitespace text, so "  " gives true.
		return transcript is null ? null : new LocalResult(transcript.Text, string.IsNullOrWhiteSpace(transcript.Text), transcript.Language);
	}

	public void Prewarm(string model, IReadOnlyList<string> languages) => speech.Prewarm(model, languages);
	public void CancelPrewarm() => speech.CancelPrewarm();
}

public sealed class PillAdapter : IPillView, IDisposable {
	/// <summary>
	/// In seconds; ShowHandsFree uses it as the hands-free limit and starts a countdown 60 seconds
	/// before it.
	/// </summary>
	public const double HandsFreeMax = 600;

	readonly Selnerex.Pill.PillPresenter presenter;
	readonly System.Windows.Threading.Dispatcher ui;
	readonly PillResultHold hold;

	public event Action? Stop;
	public event Action? Click;
	public event Action<string>? Menu;
	public event Action<string>? SpotChanged;
	public event Action<string>? MicrophoneChosen;

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern nint GetForegroundWindow();

	/// <summary>
	/// Cached between calls so Level and the ticker can redraw with the latest words and flags.
	/// </summary>
	System.Windows.Threading.DispatcherTimer? ticker;
	DateTime handsFreeSince;
	float level;
	bool handsFree;
	bool listening;
	bool voiceEdit;
	string liveText = "";

	public PillAdapter(string language) {
		ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
		presenter = new Selnerex.Pill.PillPresenter(language) { IsDragEnabled = true };
		// The hold gets After as its scheduler and a callback that clears the listening state and
		// hides the pill.
		hold = new PillResultHold((delay, action) => After(delay, action), () => { Done(); presenter.Hide(); });
		presenter.OnStop = () => Stop?.Invoke();
		presenter.OnClick = () => Click?.Invoke();
		presenter.OnSpotChanged = spot => SpotChanged?.Invoke(Selnerex.Pill.PillSpots.ToWire(spot));
		presenter.OnMenu = action => {
			switch (action) {
				case Selnerex.Pill.PillMenuAction.Microphone m: MicrophoneChosen?.Invoke(m.Id); break;
				case Selnerex.Pill.PillMenuAction.HideForAnHour: Menu?.Invoke("hideForAnHour"); break;
				// Resetting reports the "tc" spot through SpotChanged and does not move the
				// presenter here.
				case Selnerex.Pill.PillMenuAction.ResetSpot: SpotChanged?.Invoke("tc"); break;
				case Selnerex.Pill.PillMenuAction.OpenSettings: Menu?.Invoke("openSettings"); break;
				case Selnerex.Pill.PillMenuAction.PasteLast: Menu?.Invoke("pasteLast"); break;
				case Selnerex.Pill.PillMenuAction.CopyLast: Menu?.Invoke("copyLast"); break;
				case Selnerex.Pill.PillMenuAction.ReplaceAsSaid: Menu?.Invoke("replaceAsSaid"); break;
			}
		};
	}

	public Selnerex.Pill.PillPresenter Presenter => presenter;

	/// Anchoring on the screen with the window being typed into.
	static Selnerex.Pill.PillRect? ScreenOfForeground() =>
		Selnerex.Pill.PillPresenter.ScreenAreaForWindow(GetForegroundWindow());

	/// <summary>
	/// With place true the pill anchors on the screen of the foreground window; otherwise null is
	/// passed.
	/// </summary>
	void Show(Selnerex.Pill.PillState state, bool place = false) {
		presenter.Show(state, place ? ScreenOfForeground() : null);
		hold.Shown(state);
	}

	// A one-shot timer on the UI dispatcher: cheaper than a thread.
	void After(TimeSpan delay, Action action) {
		var timer = new System.Windows.Threading.DispatcherTimer(
			System.Windows.Threading.DispatcherPriority.Normal, ui) { Interval = delay };
		// The timer stops itself before running the action, so each call fires exactly once on the
		// UI dispatcher.
		timer.Tick += (_, _) => { timer.Stop(); action(); };
		timer.Start();
	}

	public void Listening(float level, string words, bool handsFree, DateTime startedAt,
		bool voiceEdit, int selectedWords) {
		this.level = level;
		liveText = words;
		listening = true;
		this.handsFree = handsFree;
		this.voiceEdit = voiceEdit;
		// Voice edit wins over hands-free and stops the ticker, so a stale hands-free redraw
		// cannot overwrite it.
		if (voiceEdit) {
			StopTicker();
			Show(new Selnerex.Pill.PillState.VoiceEdit(selectedWords), place: true);
			return;
		}
		if (handsFree) {
			handsFreeSince = startedAt;
			ShowHandsFree(place: true);
			// The ticker is created once and reused. Ticks redraw with place false, so the pill is
			// not re-anchored every 250 ms.
			ticker ??= new System.Windows.Threading.DispatcherTimer(
				TimeSpan.FromMilliseconds(250), System.Windows.Threading.DispatcherPriority.Normal,
				(_, _) => ShowHandsFree(place: false), ui);
			ticker.Start();
		} else {
			StopTicker();
			Show(new Selnerex.Pill.PillState.Listening(words, level), place: true);
		}
	}

	void ShowHandsFree(bool place) {
		var elapsed = (DateTime.UtcNow - handsFreeSince).TotalSeconds;
		// The countdown threshold is 600 − 60 = 540 seconds. At 300 s remaining is null and no
		// countdown shows; at 570 s it is 30; past 600 s it clamps to 0.
		double? remaining = elapsed < HandsFreeMax - 60 ? null : Math.Max(0, HandsFreeMax - elapsed);
		Show(new Selnerex.Pill.PillState.HandsFree(elapsed, liveText, remaining), place);
	}

	public void Level(float value) {
		level = value;
		// The level is always stored, but only the plain listening state redraws from it.
		// Hands-free redraws from the ticker, and voice edit ignores the level.
		if (!listening || handsFree || voiceEdit) return;
		Show(new Selnerex.Pill.PillState.Listening(liveText, value), false);
	}

	/// <summary>
	/// Every final state except Learned calls this first, so the ticker stops and later Level calls
	/// no longer redraw.
	/// </summary>
	void Done() { listening = false; handsFree = false; voiceEdit = false; StopTicker(); }
	void StopTicker() => ticker?.Stop();

	public void Polishing() { Done(); Show(new Selnerex.Pill.PillState.Polishing()); }
	public void Inserted(string appName) { Done(); Show(new Selnerex.Pill.PillState.Inserted(appName)); }
	public void Copied() { Done(); Show(new Selnerex.Pill.PillState.Copied()); }
	public void Refused(string reason) {
		Done();
		// Parsing ignores case. Any string that names no RefuseReason member falls back to
		// TooBrief.
		var r = System.Enum.TryParse<Selnerex.Pill.RefuseReason>(reason, true, out var parsed)
			? parsed : Selnerex.Pill.RefuseReason.TooBrief;
		Show(new Selnerex.Pill.PillState.Refused(r));
	}
	public void Silence(string microphone) {
		Done();
		presenter.MicrophoneName = microphone;
		Show(new Selnerex.Pill.PillState.Silence());
	}
	public void Offline() { Done(); Show(new Selnerex.Pill.PillState.Offline()); }
	public void Limit() { Done(); Show(new Selnerex.Pill.PillState.Limit()); }
	public void Draft(string why) { Done(); Show(new Selnerex.Pill.PillState.Draft()); }
	/// <summary>
	/// Unlike the other states, this one leaves the listening flags and the ticker untouched.
	/// </summary>
	public void Learned(string word) { Show(new Selnerex.Pill.PillState.Learned(word)); }
	public void Cancelled(bool restorable) { Done(); Show(new Selnerex.Pill.PillState.Cancelled(restorable)); }
	/// <summary>
	/// The hold is told about the hide, after the presenter is hidden, so it can drop any pending
	/// result.
	/// </summary>
	public void Hide() { Done(); presenter.Hide(); hold.Hidden(); }

	public void SetIdle(bool showsIdleBar, string spot, string holdKeyLabel) {
		presenter.HoldKeyLabel = holdKeyLabel;
		// The spot changes only when the wire value parses and differs. It is applied with the old
		// idle-bar setting, and the new setting is assigned afterwards.
		if (Selnerex.Pill.PillSpots.FromWire(spot) is { } parsed && parsed != presenter.Spot)
			presenter.SetSpot(parsed, presenter.ShowsIdleBar);
		presenter.ShowsIdleBar = showsIdleBar;
	}

	public void SetMicrophones(IEnumerable<Selnerex.Bridge.Microphone> devices, string selected) =>
		presenter.MicrophoneMenu = new Selnerex.Pill.PillMicrophoneMenu(
			devices.Select(d => new Selnerex.Pill.PillMicrophone(d.Id, d.Name)), selected);

	/// <summary>
	/// The ticker is stopped before the presenter is disposed, so no tick can draw on a disposed
	/// presenter.
	/// </summary>
	public void Dispose() { StopTicker(); presenter.Dispose(); }
}
