using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using Selnerex.Audio;
using Selnerex.Bridge;
using Selnerex.Cloud;
using Selnerex.Dictation;
using Selnerex.Insert;
using Selnerex.Model;
using Selnerex.Platform;
using Selnerex.Shell;
using Selnerex.Speech;
using Selnerex.Updates;
using Microphone = Selnerex.Bridge.Microphone;
using WinForms = System.Windows.Forms;

namespace Selnerex;

/// <summary>
/// The app's start: creates every part once, joins them, answers the bridge's questions to the app
/// (IHostServices) from the part that does the work, and takes them all down at quit.
/// </summary>
public sealed class AppHost : IHostServices
{
	/// The environment variable that points the cloud client at a project URL on this machine (the
	/// stand-in server), in the style of WebHost's SELNEREX_WEB.
	public const string CloudVariable = "SELNEREX_CLOUD";

	public string? UpdatedFrom { get; init; }
	public string? InstalledFrom { get; init; }

	Dispatcher ui = null!;
	SettingsStore store = null!;
	HistoryStore history = null!;
	Bridge.Bridge bridge = null!;
	StatsAdapter stats = null!;
	CloudServices cloud = null!;
	AccountAdapter accounts = null!;
	LocalSpeech speech = null!;
	DictationController controller = null!;
	DictationHub hub = null!;
	PillAdapter pill = null!;
	DeviceWatch? devices;
	CorrectionWatch? corrections;
	Selnerex.Core.Text.LearningGate gate = new();
	MenuPanel menu = null!;
	SubmenuPanel submenu = null!;
	MainWindow main = null!;
	OnboardingWindow onboarding = null!;
	PageWindow plans = null!;
	WinForms.NotifyIcon? tray;
	HostState state = null!;
	WindowsUpdateEngine updates = null!;
	DispatcherTimer? updateTimer;
	DispatcherTimer? pillBack;
	DateTime pillHiddenUntil;
	bool quitting;

	// ------------------------------------------------------------------ statics

	/// <summary>A value the build stamped on this assembly (SelnerexVersion, SelnerexBuild,
	/// SelnerexUpdateKey). The app's own assembly is the entry assembly when it runs.</summary>
	public static string? Metadata(string key) =>
		typeof(AppHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } value ? value : null;

	/// A single-file bundle has no assembly location on disk.
	public static bool IsSingleFile() => string.IsNullOrEmpty(typeof(AppHost).Assembly.Location);

	public static string Version() => Metadata("SelnerexVersion") ?? "0.0.0";

	/// The ECDsa P-256 key that update feeds are verified with, stamped by the build; null when
	/// the build has none, and then updates are not configured.
	public static System.Security.Cryptography.ECDsa? PinnedUpdateKey()
	{
		if (Metadata("SelnerexUpdateKey") is not { } text) return null;
		var key = UpdateKey.Parse(text, out var off);
		if (off is not null) AppLog.Write("Updates: the pinned key is unusable (" + off + ")");
		return key;
	}

	/// A note of the update check's state for the self-test: whether updates are configured, the
	/// feed asked, and the version and age of the feed last stored under Paths.Updates.
	public static JsonNode UpdatesDescription()
	{
		var note = new JsonObject { ["configured"] = PinnedUpdateKey() is not null, ["feed"] = UpdateFeed.Url, ["running"] = Version() };
		var path = Path.Combine(Paths.Updates, UpdateFeedCache.FileName);
		if (UpdateFeedCache.Load(path) is not { } cache) { note["cached"] = false; return note; }
		note["cached"] = true;
		note["feedAgeHours"] = Math.Round((DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalHours, 1);
		try { note["feedVersion"] = UpdateFeed.Parse(cache.Feed, WindowsUpdateEngine.MachineArch)?.Version; }
		catch (UpdateFeedException e) { note["feedError"] = e.Reason; }
		return note;
	}

	/// The model the chosen languages resolve to is made ready; when none fits, null puts local
	/// speech back to automatic.
	public static void PrepareSpeech(LocalSpeech speech, IReadOnlyList<string> languages) =>
		speech.Prepare(LocalSpeechRoute.Resolve(languages, speech));

	// -------------------------------------------------------------------- start

	public void Start(bool background)
	{
		ui = Dispatcher.CurrentDispatcher;
		AppLog.Write($"Start: Selnerex {Version()} ({MachineCheck.Describe()})");

		// 1. Settings, history, the bridge and its services.
		store = new SettingsStore(Paths.Settings);
		var settings = store.Load();
		history = new HistoryStore(Paths.History, settings.SaveHistory, settings.HistoryRetention);
		bridge = new Bridge.Bridge(store, history)
		{
			Host = this,
			Version = Version(),
			Lang = settings.NativeLanguage(SystemLanguage()),
		};
		stats = new StatsAdapter(Paths.History, history.Items, settings.Languages);
		bridge.Stats = stats;

		// 2. The cloud.
		cloud = CreateCloud();
		bridge.CloudConfigured = cloud.IsConfigured;
		accounts = new AccountAdapter(new CloudAccounts(cloud), () => cloud.NeedsSignIn,
			uri => cloud.HandleCallback(uri), cloud.BecameActive, cloud.ListsChanged);
		bridge.Accounts = accounts;
		bridge.Billing = new BillingAdapter(new CloudBilling(cloud), cloud.CancelBilling);
		cloud.Changed += account => ui.BeginInvoke(() => bridge.AccountChanged(account));
		cloud.Start();

		// 3. Local speech; a model that has just arrived may be the one the languages want.
		SpeechLog.Sink = AppLog.Write;
		speech = LocalSpeech.Create(Paths.Models);
		speech.ModelProgressChanged += progress => ui.BeginInvoke(() =>
		{
			bridge.ModelProgress(JsonSerializer.SerializeToNode(progress)!.AsObject());
			if (progress.State == ModelProgressState.Ready) PrepareSpeech(speech, bridge.Settings.Languages);
		});
		PrepareSpeech(speech, settings.Languages);

		// 4. The dictation controller and the pill.
		controller = new DictationController(ui, () => bridge.Settings, new SpeechAdapter(speech),
			new CloudDictate(cloud), () => bridge.Settings.CloudConsent)
		{
			Quota = cloud.Quota,
			Pill = pill = new PillAdapter(bridge.Lang),
			BeforePress = () => menu.HideMenu(),
		};
		speech.WatchDictations(() => controller.IsIdle);
		controller.Inserted += WatchCorrection;
		controller.VoiceEditInserted += () => corrections?.Stop();
		// A refused reservation: the limit reached shows the limit pill, anything else the offline one.
		controller.QuotaNotice += (kind, limit) =>
		{
			AppLog.Write($"Quota: {kind} (limit {limit})");
			if (kind == "limit") pill.Limit(); else pill.Offline();
		};
		controller.Busy += busy => { if (busy) corrections?.Pause(); else corrections?.Resume(); };
		Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
		{
			if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
				ui.BeginInvoke(() => controller.SystemWillSuspend("sleep"));
			else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
				cloud.Wake();
		};

		// 5. The hub: keys, hotkeys, the last dictation; the pill's menu and choices.
		hub = new DictationHub(controller, () => bridge.Settings, bridge);
		hub.Start();
		pill.Menu += MenuAction;
		// The pill's menu offers the last dictation as the hub knows it: a paste also restores a
		// cancelled one, copy and "as said" need a kept dictation.
		pill.Presenter.LastDictationMenu = () =>
		{
			var last = hub.LastDictationState();
			bool any = last["available"]?.GetValue<bool>() == true, kept = last["preview"] is not null;
			return new Selnerex.Pill.PillLastDictationMenu(any, kept, kept);
		};
		pill.SpotChanged += spot => bridge.UpdateSettings(new JsonObject { ["pillSpot"] = spot });
		pill.MicrophoneChosen += id => bridge.UpdateSettings(new JsonObject { ["microphoneID"] = id });
		ApplyPill(bridge.Settings);
		devices = new DeviceWatch(ui, MicrophonesChanged);
		devices.Start();
		corrections = new CorrectionWatch();
		// The corrections seen once and waiting to be seen again are kept across launches.
		try { if (File.Exists(LearningPath)) gate = Selnerex.Core.Text.LearningGate.FromJson(File.ReadAllText(LearningPath)); }
		catch (Exception e) { AppLog.Write("Learning: the waiting corrections are unreadable (" + e.GetType().Name + ")"); }

		// 6. Windows and the tray.
		menu = new MenuPanel(bridge);
		submenu = new SubmenuPanel(bridge, menu);
		menu.SubmenuFocus = submenu.HoldsFocus;
		menu.Hidden += () => submenu.Open(null, 0, 0, false);
		main = new MainWindow(bridge);
		onboarding = new OnboardingWindow(bridge);
		plans = new PageWindow("plans", "plans", bridge, 720, 640, 600, 520, resizable: true);
		plans.Hidden += () => cloud.CancelBilling("plans");
		PageWindow.BecameActive += () => { accounts.BecameActive(); updates.OnFocus(); };
		Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) => ui.BeginInvoke(ThemeChanged);
		tray = new WinForms.NotifyIcon { Icon = AppIcon.TrayIcon(), Text = "Selnerex", Visible = true };
		tray.MouseUp += (_, e) =>
		{
			// A click that just closed the menu by taking the focus must not open it again.
			if (menu.ClosedByFocusJustNow()) return;
			if (menu.IsVisible) menu.HideMenu();
			else menu.ShowAt(WinForms.Cursor.Position);
		};

		// 7. Login item, links, install entry, the ARM offer, updates.
		state = new HostState(Paths.State);
		switch (LoginItemDefault.AtLaunch(state.LoginItemDefaultApplied, bridge.Settings.Onboarded))
		{
			case LoginItemDefault.Step.Apply: if (LoginItem.ApplyDefault()) state.LoginItemDefaultApplied = true; break;
			case LoginItemDefault.Step.Remember: state.LoginItemDefaultApplied = true; break;
		}
		LoginItem.Refresh();
		DeepLinks.Register();
		Installer.RefreshEntry();
		if (InstalledFrom is { } original) Installer.AfterInstall(original);
		MachineCheck.OfferArmBuild(bridge.Lang);
		// Without a pinned key the engine stays unconfigured and checks nothing.
		updates = new WindowsUpdateEngine(new HttpClient(), PinnedUpdateKey(), Version(),
			long.TryParse(Metadata("SelnerexBuild"), out var build) ? build : 0, Environment.ProcessPath ?? "",
			Paths.Updates, AppLog.Write) { Quit = () => ui.BeginInvoke(Quit) };
		updates.ReadyChanged += (version, downloading, progress) =>
			ui.BeginInvoke(() => bridge.UpdateReadyChanged(version is null ? null : Bridge.Bridge.UpdateState(version, downloading, progress)));
		if (UpdatedFrom is { } previous) AppLog.Write("Updates: updated from " + previous);
		updates.AtLaunch();
		updateTimer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background, (_, _) => updates.OnTick(), ui);
		updateTimer.Start();
		updates.OnTick();

		// 8. Onboarding at its saved step, else the main window unless started in the background.
		if (!bridge.Settings.Onboarded) onboarding.ShowAtStep(bridge.Settings.OnboardingStep);
		else if (!background) main.Open(null);
	}

	static string SystemLanguage() => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

	CloudServices CreateCloud()
	{
		var options = new CloudOptions
		{
			Log = AppLog.Write,
			// Under Paths.Root, so --data-dir holds the cloud's files too.
			DataDirectory = Path.Combine(Paths.Root, "Cloud"),
			Language = () => bridge.Lang,
			ReadLists = () => OnUi(() => bridge.Settings.ToJson()),
			ApplyPatch = patch => OnUi(() => { bridge.UpdateSettings(patch); return true; }),
			CopyText = text => OnUi(() => Clip.SetText(text)),
			OpenUrl = url => { PageView.OpenOutside(url); return true; },
			SaveFile = SaveFileAsync,
		};
		var http = new HttpClient();
		var client = "selnerex/" + Version();
		// The variable points the client at a cloud on this machine (the stand-in server); any
		// other address is not taken from it.
		var project = Environment.GetEnvironmentVariable(CloudVariable);
		var local = Uri.TryCreate(project, UriKind.Absolute, out var url) && url.IsLoopback;
		if (!string.IsNullOrEmpty(project) && !local) AppLog.Write("Cloud: " + CloudVariable + " is not on this machine, ignored");
		return local
			? new CloudServices(http, client, options, null, null, null, TimeProvider.System, project!,
				Environment.GetEnvironmentVariable(CloudVariable + "_KEY") ?? "stand-in-key")
			: new CloudServices(http, client, options);
	}

	T OnUi<T>(Func<T> work) => ui.CheckAccess() ? work() : ui.Invoke(work);

	/// A file the cloud hands over (an account export) goes to the Downloads folder.
	static async Task<bool> SaveFileAsync(string name, byte[] bytes)
	{
		try
		{
			await File.WriteAllBytesAsync(Path.Combine(Downloads(), Path.GetFileName(name)), bytes);
			return true;
		}
		catch (Exception e)
		{
			AppLog.Write("Save: failed (" + e.GetType().Name + ")");
			return false;
		}
	}

	/// Where what the app saves for the user goes: the Downloads folder, else the documents.
	static string Downloads() =>
		Installer.KnownFolders.Downloads() ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

	void ApplyPill(Settings s)
	{
		var hidden = DateTime.UtcNow < pillHiddenUntil;
		pill.SetIdle(s.PillIdle && !hidden, s.PillSpot, Selnerex.Pill.PillText.For(bridge.Lang).KeyName(s.HoldKey));
		pill.SetMicrophones(Microphones(), s.MicrophoneID ?? "");
	}

	void MicrophonesChanged()
	{
		var list = Bridge.Bridge.MicrophoneList(Microphones());
		bridge.Send(Bridge.Bridge.Event("microphones", ("microphones", list)));
		pill.SetMicrophones(Microphones(), bridge.Settings.MicrophoneID ?? "");
	}

	/// After an insert the user's own fix of the text can be learned: the watch reports the
	/// correction, the learner turns it into rules, and a new rule is shown on the pill.
	void WatchCorrection(string text, DictationContext context)
	{
		if (!bridge.Settings.LearnCorrections || corrections is null) return;
		// One learner a watch: it tracks the one rule this dictation's correction installs, while
		// the gate, shared by all, decides when a correction seen again is learned.
		var learner = new Selnerex.Core.Text.CorrectionLearner();
		corrections.Watch(text, context, _ => { }, change =>
		{
			var update = learner.Report(change, TextSteps.Settings(bridge.Settings), gate);
			var patch = new JsonObject();
			if (update.Replacements is { } replacements)
				patch["replacements"] = new JsonArray([.. replacements.Select(r => (JsonNode?)new JsonObject { ["from"] = r.From, ["to"] = r.To })]);
			if (update.Aliases is { } aliases)
				patch["aliases"] = new JsonObject(aliases.Select(a => KeyValuePair.Create(a.Key, (JsonNode?)new JsonArray([.. a.Value.Select(v => (JsonNode?)v)]))));
			if (patch.Count > 0) bridge.UpdateSettings(patch);
			if (update.GateChanged)
				try { Files.WriteAtomic(LearningPath, gate.ToJson()); }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Write("Learning: not saved (" + e.GetType().Name + ")"); }
			if (update.Announce is { } rule) hub.ShowLearned(Selnerex.Core.Text.LearnedRuleNotice.Text(rule));
		});
	}

	static string LearningPath => Path.Combine(Paths.Root, "learning.json");

	void ThemeChanged()
	{
		var theme = bridge.Settings.Theme;
		foreach (var view in new[] { menu.Page, submenu.Page, main.Page, onboarding.Page, plans.Page })
			_ = view.SetThemeAsync(theme);
	}

	// ------------------------------------------------------------------ arguments

	public void HandleArgs(string[] args)
	{
		if (args.Contains("--quit")) { Quit(); return; }
		// The downloaded copy started the installed one: its original goes (it comes with --after).
		if (Selnerex.Install.InstallRules.InstalledFromPath(args) is { } original)
		{
			Installer.AfterInstall(original);
			return;
		}
		// These only say how this launch runs; they open nothing.
		if (args.Any(a => a is "--background" or "--after" or "--updated" or "--data-dir")) return;
		if (args.FirstOrDefault(a => a.StartsWith(DeepLinks.Scheme + "://", StringComparison.OrdinalIgnoreCase)) is { } link)
		{
			OpenLink(link);
			return;
		}
		// A plain second launch brings the app forward.
		if (!bridge.Settings.Onboarded) onboarding.ShowAtStep(null);
		else main.Open(null);
	}

	void OpenLink(string link)
	{
		if (link.StartsWith("selnerex://auth", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(link, UriKind.Absolute, out var uri))
		{
			_ = accounts.HandleCallback(uri);
			main.Open("account");
		}
		else if (CloudServices.ActivationTicket(link) is { } ticket)
		{
			_ = ActivateAsync(ticket);
		}
		else if (Referrals.DeepLink(link) is (true, var code))
		{
			// A friend's link carries their code: it is applied, and the plans show the result.
			if (code is not null) _ = ApplyReferralAsync(code);
			OpenPlans();
		}
		else AppLog.Write("Link: not handled");
	}

	async Task ActivateAsync(string ticket)
	{
		var (applied, error) = await cloud.ActivateWebsitePurchase(ticket);
		AppLog.Write("Billing: website purchase " + (error ?? "activated"));
		if (applied is not null) OpenPlans();
	}

	async Task ApplyReferralAsync(string code)
	{
		var (_, error) = await cloud.HandleBilling("plans", "referralApply", new JsonObject { ["code"] = code });
		AppLog.Write("Referral: a link's code " + (error ?? "applied"));
	}

	// ------------------------------------------------------------------- quit

	void Quit()
	{
		if (quitting) return;
		quitting = true;
		AppLog.Write("Quit");
		try
		{
			updateTimer?.Stop();
			hub.Dispose();
			pill.Dispose();
			devices?.Dispose();
			corrections?.Stop();
			if (tray is not null) { tray.Visible = false; tray.Dispose(); }
			foreach (var window in new[] { main, onboarding, plans }) window.CloseForReal();
			submenu.Close();
			menu.Close();
			cloud.Dispose();
			speech.ShutdownAsync().Wait(TimeSpan.FromSeconds(5));
		}
		catch (Exception e) { AppLog.Write("Quit: " + e.GetType().Name); }
		finally
		{
			// What the user keeps is written whatever failed above.
			history.Flush();
			store.Flush();
			stats.Flush();
		}
		AppLog.Flush();
		Application.Current.Shutdown();
	}

	// ------------------------------------------------------------ IHostServices

	public void CancelBilling(string role) => cloud.CancelBilling(role);
	public void MicTest(bool on, string role) => hub.MicTest(on, role);
	public string KeyCapture(bool on, string role) => hub.KeyCapture(on, role);
	public void DeleteAllRecordings() => Recordings.DeleteAll();
	public void DeleteRecording(string id) => Recordings.Delete(id);

	public void OnSettingsChanged(Settings now, Settings before)
	{
		hub.SettingsChanged(now, before);
		var lang = now.NativeLanguage(SystemLanguage());
		if (lang != bridge.Lang) bridge.Lang = pill.Presenter.Language = lang;
		ApplyPill(now);
		if (!now.Languages.SequenceEqual(before.Languages)) PrepareSpeech(speech, now.Languages);
		if (now.Theme != before.Theme) ThemeChanged();
		if (!now.LearnCorrections && before.LearnCorrections) corrections?.StopLearning();
		// The lists are what sync carries; a change to them is pushed.
		JsonObject a = now.ToJson(), b = before.ToJson();
		if (SyncedLists.Any(key => !JsonNode.DeepEquals(a[key], b[key]))) accounts.ListsChanged();
	}

	public JsonObject Permissions() => MicPermission.Permissions();
	public IEnumerable<Microphone> Microphones() => Platform.Microphones.List();
	public JsonArray InstructionKeysFailed() => hub.InstructionKeysFailed();
	public JsonObject LaunchAtLogin() => LoginItem.Current();
	public bool UpdatesConfigured() => updates.Configured;
	public JsonObject LastDictation() => hub.LastDictationState();
	public JsonObject? UpdateReady() =>
		updates.Ready is { } ready ? Bridge.Bridge.UpdateState(ready.Version, ready.Downloading, ready.Progress) : null;
	public string? LocalSpeechStatus() => speech.Status;
	public JsonNode LocalModels() => JsonSerializer.SerializeToNode(speech.ModelSizes())!;
	public void CopyText(string text) => Clip.SetText(text);
	public async Task<JsonNode?> InsertAgain(string text) => (await controller.InsertAgain(text)).ToJson();
	public void OnLearnedWord(string word) => hub.ShowLearned(word);

	public Task<JsonNode?> RequestPermission(string kind)
	{
		// Windows asks no question: the privacy page is where access is given.
		if (kind == "microphone" && MicPermission.State() != "granted") MicPermission.OpenSettings();
		return Task.FromResult<JsonNode?>(Permissions());
	}

	public void OpenPane(string kind) => MicPermission.OpenSettings();

	public void OnFinishOnboarding()
	{
		if (LoginItemDefault.AtOnboardingEnd(state.LoginItemDefaultApplied) == LoginItemDefault.Step.Apply
			&& LoginItem.ApplyDefault())
			state.LoginItemDefaultApplied = true;
		onboarding.Close();
		main.Open(null);
	}

	public void OpenPlans() => plans.ShowAndFocus();

	public bool IsCommonTrigger(string trigger) => Selnerex.Core.Text.Snippets.IsCommonTrigger(trigger);

	public Task<JsonObject> SnippetsCSVPreview(List<Snippet> existing)
	{
		var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*" };
		if (dialog.ShowDialog() != true) return Task.FromResult(new JsonObject { ["kind"] = "cancelled" });
		return Task.Run(() =>
		{
			try
			{
				var text = File.ReadAllText(dialog.FileName);
				return new JsonObject { ["kind"] = "preview", ["preview"] = SnippetCsv.Preview(text, existing, Guid.NewGuid().ToString("N")) };
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				return new JsonObject { ["kind"] = "failed", ["reason"] = "unreadable" };
			}
		});
	}

	public Task<JsonNode?> Export(string kind) => Export(kind, flagged: false);

	/// The zip of logs (with a settings summary, and the dictations marked wrong when asked) or of
	/// recordings, saved to Downloads.
	Task<JsonNode?> Export(string kind, bool flagged) => Task.Run<JsonNode?>(() =>
	{
		try
		{
			var path = Path.Combine(Downloads(), $"Selnerex {kind} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.zip");
			using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
			{
				var source = kind == "recordings" ? Paths.Recordings : Paths.Logs;
				if (Directory.Exists(source))
					foreach (var file in Directory.EnumerateFiles(source))
						System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, file, Path.GetFileName(file));
				if (kind == "diagnostics")
				{
					var entry = zip.CreateEntry("settings.json");
					using var writer = new StreamWriter(entry.Open());
					writer.Write(ProblemReport.SettingsSummary(bridge.Settings.ToJson()).ToJsonString());
				}
				if (flagged)
				{
					var rows = history.Items.Where(i => i.Flagged).Select(i => (JsonNode?)ProblemReport.FlaggedItem(i.Id,
						HistoryItem.Iso(i.Date), i.Mode, i.Inserted, i.Raw, i.Clean,
						File.Exists(Recordings.PathOf(i.Id)) ? Path.GetFileName(Recordings.PathOf(i.Id)) : null));
					using (var writer = new StreamWriter(zip.CreateEntry("flagged.json").Open()))
						writer.Write(new JsonArray([.. rows]).ToJsonString());
					// The recordings the rows name go with them.
					foreach (var item in history.Items.Where(i => i.Flagged && File.Exists(Recordings.PathOf(i.Id))))
						System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, Recordings.PathOf(item.Id), Path.GetFileName(Recordings.PathOf(item.Id)));
				}
			}
			return new JsonObject { ["kind"] = "saved", ["path"] = path };
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return new JsonObject { ["kind"] = "failed", ["reason"] = e.GetType().Name };
		}
	});

	public async Task<JsonNode?> DeleteModels() => Deleted(await speech.DeleteModelsAsync());
	public async Task<JsonNode?> DeleteModel(string model) => Deleted(await speech.DeleteModelAsync(model));

	/// A delete changes what is installed, so the model the languages resolve to is prepared again.
	JsonNode? Deleted(IReadOnlyList<LocalModel>? left)
	{
		if (left is null) return null;
		PrepareSpeech(speech, bridge.Settings.Languages);
		return JsonSerializer.SerializeToNode(left);
	}

	public string DownloadModel(string model) => speech.DownloadModel(model);
	public string StopModelDownload(string model) => speech.StopModelDownload(model);
	public void OpenWindow(string? section) => main.Open(section);
	public void OpenOnboarding() => onboarding.ShowAtStep(0);
	public JsonNode SetLaunchAtLogin(bool on) => LoginItem.Set(on);

	public void HidePillForAnHour()
	{
		pillHiddenUntil = DateTime.UtcNow.AddHours(1);
		pill.Hide();
		ApplyPill(bridge.Settings);
		pillBack?.Stop();
		pillBack = new DispatcherTimer(TimeSpan.FromHours(1), DispatcherPriority.Normal, (_, _) =>
		{
			pillBack?.Stop();
			ApplyPill(bridge.Settings);
		}, ui);
		pillBack.Start();
	}

	static readonly string[] SyncedLists = ["words", "aliases", "replacements", "snippets", "instructions"];

	public async Task<string> ExportLists()
	{
		var lists = bridge.Settings.ToJson();
		var json = new JsonObject();
		foreach (var key in SyncedLists)
			json[key] = lists[key]?.DeepClone();
		return await SaveFileAsync("Selnerex lists.json", System.Text.Encoding.UTF8.GetBytes(json.ToJsonString(new JsonSerializerOptions { WriteIndented = true })))
			? "saved" : "failed";
	}

	public bool CheckForUpdates() => updates.CheckForUpdates();
	public bool InstallUpdate() => updates.InstallUpdate();

	public async Task<string> ReportProblem(JsonObject args)
	{
		var report = ProblemReport.From(args);
		var ru = bridge.Lang == "ru";
		if (report.AttachDiagnostics && await Export("diagnostics", report.IncludeFlagged) is JsonObject { } saved && (string?)saved["kind"] != "saved")
			return "failed";
		var mail = "mailto:?subject=" + Uri.EscapeDataString(report.Subject(Version(), ru))
			+ "&body=" + Uri.EscapeDataString(report.Text($"Selnerex {Version()}, {MachineCheck.Describe()}", ru));
		PageView.OpenOutside(mail);
		return "opened";
	}

	public string ContactSupport(string topic)
	{
		PageView.OpenOutside("https://help.example/selnerex/#" + Uri.EscapeDataString(topic));
		return "opened";
	}

	public void ResizeMenu(double height) => menu.Resize(height);

	public void MenuAction(string action)
	{
		switch (action)
		{
			case "pasteLast": menu.HideMenu(); hub.RunLast(paste: true, "menu"); break;
			case "copyLast": hub.RunLast(paste: false, "menu"); break;
			case "replaceAsSaid": menu.HideMenu(); hub.RunLast(paste: true, "menu", asSaid: true); break;
			case "hideForAnHour": HidePillForAnHour(); break;
			case "openSettings": menu.HideMenu(); main.Open(null); break;
			case "quit": Quit(); break;
			default: AppLog.Write("Menu: unknown action"); break;
		}
	}

	public JsonNode? WindowChrome(JsonObject args) =>
		new JsonObject { ["maximized"] = main.WindowState == WindowState.Maximized };

	public string Submenu(string? open, double top, double height, bool focus) => submenu.Open(open, top, height, focus);
	public void SubmenuHeight(double height) => submenu.SetHeight(height);
	public bool SubmenuBack() => submenu.CloseBack();

	public async Task<string> ShareStatsImage(string png, string via)
	{
		byte[] bytes;
		try { bytes = Convert.FromBase64String(png); }
		catch (FormatException) { return "failed"; }
		if (via == "copy") return Clip.SetImage(bytes) ? "copied" : "failed";
		return await SaveFileAsync($"Selnerex stats {DateTime.Now:yyyy-MM-dd}.png", bytes) ? "saved" : "failed";
	}

	public void OnDeleteAllData()
	{
		hub.ForgetLast();
		stats.Flush();
		// The corrections waiting to be learned are pieces of the user's text too.
		gate = new();
		try { File.Delete(LearningPath); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Write("Learning: not deleted (" + e.GetType().Name + ")"); }
	}
}
