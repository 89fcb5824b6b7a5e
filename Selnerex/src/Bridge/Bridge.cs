using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selnerex.Model;
using Selnerex.Shell;

namespace Selnerex.Bridge;

/// <summary>
/// The command bridge between the web UI and the app.
/// Every message — a web-UI command or a native pushed event — names its target
/// view, and each message reaches only the views whose role allows its command or
/// event.
/// </summary>
public sealed class Bridge
{
   readonly SettingsStore store;
   /// <summary>
   /// Kept so the submenu page can get it on its first getState.
   /// </summary>
   JsonObject? lastSubmenuShow;
   /// <summary>
   /// A single flag shared by diagnostics and recordings exports.
   /// </summary>
   bool exporting;
   readonly Dictionary<string, PageView> views = [];
   /// <summary>
   /// The latest progress per model, kept for replay.
   /// </summary>
   readonly Dictionary<string, JsonObject> lastProgress = [];
   /// <summary>
   /// Roles that already got their replay since attaching or their page ended.
   /// </summary>
   readonly HashSet<string> replayed = [];
   /// <summary>
   /// For each role: the preview's snippets, the snippets it was made against, and its id.
   /// </summary>
   readonly Dictionary<string, (JsonArray snippets, List<Snippet> before, string id)> pendingCSV = [];

   public Settings Settings { get; private set; }
   public HistoryStore History { get; }
   public IHostServices? Host { get; set; }
   public IAccountServices? Accounts { get; set; }
   public IBillingServices? Billing { get; set; }
   /// <summary>
   /// A no-op default so Stats is never null.
   /// </summary>
   public IStats Stats { get; set; } = new NoStats();
   public string Lang { get; set; } = "en";
   public string Version { get; set; } = "0.1.0";
   public bool CloudConfigured { get; set; }

   /// <summary>Every view's role.</summary>
   public static readonly string[] Roles = ["main", "onboarding", "window", "plans", "submenu"];

   public Bridge(SettingsStore store, HistoryStore history)
   {
      this.store = store;
      Settings = store.Load();
      History = history;
      // Pruning reaches every view that receives historyPruned.
      History.Pruned += () => Send(Event("historyPruned"));
   }

   /// <summary>Whether the dark theme applies. A theme of 'auto' follows the
   /// Windows theme.</summary>
   public bool DarkTheme =>
      Settings.Theme == "dark" || (Settings.Theme == "auto" && Selnerex.Shell.SystemTheme.IsDark());

   // ----------------------------------------------------------------- routing

   /// <summary>
   /// Whether a view's role may send this command. Enforced per role, not by
   /// trusting which page sent it.
   /// </summary>
   public static bool Allows(string role, string cmd)
   {
      // The submenu role is settled here against its own short list, so no arm of the switch below
      // ever applies to it.
      if (role == "submenu")
         return cmd is "getState" or "setSettings" or "openWindow" or "submenuHeight" or "submenuBack";
      // Commands not listed below fall to the last arm, which lets every role but plans send them.
      // A new command meant for fewer roles needs its own arm.
      return cmd switch
      {
         "getState" => true,
         "billingStatus" => role != "onboarding",
         "billingCheckout" or "billingRestore" => role is "plans" or "window",
         "referralApply" or "referralShare" or "referralStatus" => role is "window" or "plans",
         "deleteAllData" or "reportProblem" or "setLaunchAtLogin" or "exportLists" => role == "window",
         "installUpdate" or "checkForUpdates" or "deleteModel" or "hidePillForAnHour" or "openHelpLink" => role is "window" or "main",
         "downloadModel" or "stopModelDownload" => role == "window",
         "contactSupport" => role is "window" or "main" or "plans",
         "getStats" or "shareStatsImage" or "resetStats" => role == "window",
         "accountSignIn" or "accountVerify" or "accountResend" or "accountCancel" or "accountCheckLink" =>
            role is "window" or "onboarding",
         "accountExport" or "accountDelete" or "accountProfile" or "accountSignOut" or "syncNow" =>
            role == "window",
         "resizeMenu" or "menuAction" or "submenu" => role == "main",
         // Only the submenu's own page may send these.
         "submenuHeight" or "submenuBack" => false,
         "windowChromeLayout" => role == "window",
         _ => role != "plans",
      };
   }

   /// <summary>Whether a view's script must handle this native event. Every other
   /// event type is dropped for that view. One role may
   /// receive less than <see cref="Allows"/> lets it send.</summary>
   public static bool Receives(string role, string type) => role switch
   {
      "submenu" => type is "submenuShow" or "settings" or "microphones" or "submenuPointer",
      _ => type switch
      {
         "submenuShow" or "submenuPointer" => false,
         "submenuHover" or "submenuClosed" => role == "main",
         "settings" => true,
         "account" => role is "window" or "onboarding",
         "windowChrome" => role == "window",
         "updateReady" => role is "window" or "main",
         _ => role != "plans",
      },
   };

   /// <summary>Attaches a freshly loaded page and lets it read its state again.</summary>
   public void Attach(PageView view)
   {
      // A second document with one role supersedes the first, so release
      // whatever billing flow the first left open as if it had closed.
      if (views.TryGetValue(view.Role, out PageView? previous) && previous != view)
         Host.CancelBilling(view.Role);
      // There is one view per role; a later Attach for the role replaces the entry.
      views[view.Role] = view;
      // Clearing the mark lets the new document's first getState replay model progress and the
      // submenu show.
      replayed.Remove(view.Role);
   }

   /// <summary>A view's document ended.</summary>
   public void Detach(string role)
   {
      Host.CancelBilling(role);
      pendingCSV.Remove(role);
      views.Remove(role);
      replayed.Remove(role);
      // Turns off the mic test and key capture this role may have started.
      Host.MicTest(false, role);
      Host.KeyCapture(false, role);
   }

   /// <summary>The UI process ended without the view closing.</summary>
   public void PageEnded(string role)
   {
      // Unlike Detach, this keeps the views entry, so the role stays attached and events still
      // reach it.
      Host.CancelBilling(role);
      pendingCSV.Remove(role);
      replayed.Remove(role);
      Host.MicTest(false, role);
      Host.KeyCapture(false, role);
   }

   /// <summary>Whether a view finished loading.</summary>
   public bool IsAttached(string role) => views.ContainsKey(role);

   /// <summary>A native event of <paramref name="type"/> with the given fields.</summary>
   public static JsonObject Event(string type, params (string name, JsonNode? value)[] fields)
   {
      var ev = new JsonObject { ["type"] = type };
      foreach (var (name, value) in fields)
         ev[name] = value;
      return ev;
   }

   /// <summary>Sends <paramref name="ev"/> to every view whose role receives it.</summary>
   public void Send(JsonObject ev)
   {
      // Every event must carry a string type; Event always sets it.
      string type = (string)ev["type"]!;
      // Iterating a snapshot means a view attached or detached while events go out does not break
      // the loop.
      foreach (var (role, view) in views.ToList())
         if (Receives(role, type))
            view.Emit(ev);
   }

   /// <summary>One view only, if its role receives the event.</summary>
   public void Send(JsonObject ev, string role)
   {
      // A role without an attached view drops the event.
      if (!Receives(role, (string)ev["type"]!))
         return;
      if (views.TryGetValue(role, out PageView? view))
         view.Emit(ev);
   }

   // ----------------------------------------------------------- pushed events

   public void ModelProgress(JsonObject progress)
   {
      lastProgress[(string)progress["model"]!] = progress;
      // A JsonNode can belong to only one parent, so the event gets a clone and the stored object
      // stays free to be cloned again for replays.
      Send(Event("modelProgress", ("progress", progress.DeepClone())));
   }

   /// <summary>Sends a view the progress the others already had.</summary>
   void ReplayProgress(string role)
   {
      // Ordinal order gives every replay the same sequence.
      foreach (string model in lastProgress.Keys.Order(StringComparer.Ordinal))
         Send(Event("modelProgress", ("progress", lastProgress[model].DeepClone())), role);
   }

   /// <summary>Applies a settings patch. The JSON shape is
   /// the same one the page's own settings messages use.</summary>
   public void UpdateSettings(JsonObject patch)
   {
      // The patch goes onto a clone so the current Settings stays intact as the previous value for
      // Commit's comparisons.
      var next = Settings.Clone();
      next.Apply(patch);
      Commit(next);
   }

   void Commit(Settings next)
   {
      var previous = Settings;
      Settings = next;
      History.SetRetention(next.HistoryRetention);
      store.Save(next);

      if (previous.SaveHistory != next.SaveHistory)
      {
         History.SetSavingEnabled(next.SaveHistory);
         if (!next.SaveHistory)
            Send(Event("historyCleared"));
      }
      // Recordings are deleted only on the switch from kept to not kept, not on every commit with
      // it off.
      if (previous.KeepRecordings && !next.KeepRecordings)
         Host.DeleteAllRecordings();
      // The settings event goes out on every commit, even when nothing changed. The host hook
      // below runs only on a real difference.
      Send(Event("settings", ("settings", next.ToJson())));

      if (!next.SameAs(previous))
         Host.OnSettingsChanged(next, previous);
   }

   /// <summary>Off — History discards without keeping the sample for Stats.</summary>
   public void AddHistory(HistoryItem item)
   {
      // With saving off, neither the history nor Stats sees the item.
      if (!History.SavingEnabled)
      {
         return; // the sample is discarded too — the setting keeps nothing of it
      }
      // Append returns the ids it pruned, which can include the new item itself.
      var removed = History.Append(item);
      foreach (string id in removed)
      {
         Host.DeleteRecording(id);                        // its audio sits on disk
         Send(Event("historyRemoved", ("id", id)));
      }
      // A new item pruned on arrival is never counted in Stats or announced as added.
      if (removed.Contains(item.Id))
      {
         return; // already over the entry cap when it landed — nothing to show
      }

      Stats.Record(item, Settings.Languages);
      Send(Event("historyAdded", ("item", item.ToJson())));
   }

   /// <summary>Marks a history item's undo state and logs it.</summary>
   public void MarkUndo(string undo, string id)
   {
      var marked = History.SetUndo(undo, id);
      if (marked is null)
         return;
      AppLog.Write("History: marked " + undo);
      Send(Event("historyChanged", ("item", marked.ToJson())));
   }

   public void RecordingChanged(string id, bool has)
   {
      var item = History.SetHasRecording(has, id);
      if (item is not null)
         Send(Event("historyChanged", ("item", item.ToJson())));
   }

   /// <summary>Sends a dictation test's result to the onboarding view while it
   /// is on its try step.</summary>
   public void TryDictation(JsonObject result)
   {
      if (Settings.OnboardingStep == 4)
         Send(Event("tryDictation", ("result", result)), "onboarding");
   }

   public void UpdateReadyChanged(JsonObject? update) =>
      Send(Event("updateReady", ("update", update)));

   /// <summary>
   /// The command bridge's view of a downloaded update — <c>{version}</c>, plus
   /// <c>downloading</c> and <c>progress</c> while the download runs (progress
   /// omitted while the size is unknown). The 0–1 fraction clamps here.
   /// </summary>
   public static JsonObject UpdateState(string version, bool downloading, double? progress = null)
   {
      var update = new JsonObject { ["version"] = version };
      // When not downloading, only the version field is set.
      if (!downloading)
         return update;
      update["downloading"] = true;
      // For example, 1.07 becomes 1 and -0.2 becomes 0.
      if (progress is double p)
         update["progress"] = Math.Clamp(p, 0, 1);
      return update;
   }

   public void AccountChanged(JsonObject account)
   {
      // Every reader gets its own copy.
      Send(Event("account", ("account", account.DeepClone())), "window");
      // Each event needs its own copy, because a JsonNode already placed in one object cannot be
      // added to another.
      Send(Event("account", ("account", account.DeepClone())), "onboarding");
   }

   // ------------------------------------------------------------------- read

   public JsonObject State(string role)
   {
      var state = new JsonObject
      {
         ["settings"] = Settings.ToJson(),
         ["version"] = Version,
         ["lang"] = Lang,
         ["cloudConfigured"] = CloudConfigured,
         // Windows has no notch, Fn key action or dictionary import.
         ["hasNotch"] = false,
         ["fnAction"] = "none",
         ["wisprAvailable"] = false,
      };
      // The fallback applies both when the read throws and when it returns null. The page then
      // sees every permission as granted.
      state["permissions"] = Part("permissions", Host.Permissions)
         ?? new JsonObject { ["microphone"] = "granted", ["accessibility"] = "granted", ["speech"] = "granted" };
      state["microphones"] = Part("microphones", Microphones) ?? new JsonArray();
      // The cast gives ?? a common JsonNode type.
      state["wordsToday"] = Part("wordsToday", () => History.WordsToday()) ?? (JsonNode)0;

      // A null value and a failed read both leave the key out of the state.
      void Add(string name, Func<JsonNode?> part)
      {
         var value = Part(name, part);
         if (value is not null)
            state[name] = value;
      }

      Add("instructionKeysFailed", Host.InstructionKeysFailed);
      Add("launchAtLogin", Host.LaunchAtLogin);
      Add("updatesConfigured", () => Host.UpdatesConfigured());
      Add("lastDictation", Host.LastDictation);
      // Only for views that receive it; a read that failed is left out.
      if (Receives(role, "updateReady"))
      {
         // A null result is written as JSON null, while a read that threw leaves the key out, so
         // the two stay distinguishable.
         bool failed = false;
         var update = Part("updateReady", Host.UpdateReady, () => failed = true);
         if (!failed)
            state["updateReady"] = update;
      }
      Add("localSpeechStatus", () =>
      {
         string? status = Host.LocalSpeechStatus();
         return status is null ? null : JsonValue.Create(status);
      });
      Add("localModels", Host.LocalModels);
      // These are the same roles that receive account events.
      if (role is "window" or "onboarding")
         Add("account", () => Accounts?.State());
      // This is tied to the command check, so only roles that may ask for billing status get the
      // remembered billing.
      if (Allows(role, "billingStatus"))
         Add("billing", () => Billing?.Remembered());

      return state;
   }

   /// <summary>A read that throws is left out of the state rather than faked.
   /// <paramref name="failed"/> is called when it does.</summary>
   static JsonNode? Part(string name, Func<JsonNode?> part, Action? failed = null)
   {
      try { return part(); }
      catch (Exception ex)
      {
         AppLog.Write($"Bridge: getState left out {name} ({ex.GetType().Name})");
         failed?.Invoke();
         return null;
      }
   }

   public JsonArray Microphones()
   {
      return MicrophoneList(Host.Microphones());
   }

   /// <summary>
   /// One object per microphone, <c>[]</c> when there is none.
   /// </summary>
   public static JsonArray MicrophoneList(IEnumerable<Microphone> list) =>
      new([.. list.Select(m => (JsonNode?)new JsonObject { ["id"] = m.Id, ["name"] = m.Name })]);

   // ------------------------------------------------------------------ write

   /// <summary>
   /// Handles one command received from <paramref name="view"/>'s page.
   /// A view that is no longer attached gets an error reply, since a delayed
   /// reply would otherwise reach a reloaded page.
   /// </summary>
   public void Handle(PageView view, JsonNode? message, Action<JsonNode?, string?> reply)
   {
      // This also covers a superseded document: after a reload with the same role, messages still
      // in flight from the old page fail here instead of acting on the new one.
      if (!views.TryGetValue(view.Role, out PageView? current) || current != view)
      {
         reply(null, "view detached");
         return;
      }

      var obj = message as JsonObject;
      if (obj?["cmd"] is not JsonValue cmdValue
          || !cmdValue.TryGetValue(out string? cmd))
      {
         reply(null, "bad message");
         return;
      }

      // Missing or non-object args become an empty object. Required arguments then fail in Str,
      // Bool or Num with a "bad argument" reply.
      var args = obj["args"] as JsonObject ?? [];
      string role = view.Role;

      // Checked per role, whichever page sent the command.
      if (!Allows(role, cmd))
      {
         reply(null, "command unavailable in this view");
         return;
      }

      // Only synchronous failures land here. Commands handed to Run answer from Run's own handlers
      // after Dispatch has returned.
      try
      {
         Dispatch(role, cmd, args, reply);
      }
      catch (CommandError ex)
      {
         // CommandError text is meant for the page. Any other exception becomes a bare "failed".
         reply(null, ex.Message);
      }
      catch (Exception ex)
      {
         // The full description can carry a file path, so the log gets the type only.
         AppLog.Write($"Bridge: {cmd} failed ({ex.GetType().Name})");
         reply(null, "failed");
      }
   }

   /// <summary>
   /// Its message is sent to the page as the error reply.
   /// </summary>
   sealed class CommandError(string message) : Exception(message);

   /// <summary>
   /// With optional set, a missing or non-string value yields an empty string, never null; OptStr
   /// gives null instead.
   /// </summary>
   static string Str(JsonObject args, string key, bool optional = false)
   {
      if (args[key] is JsonValue v && v.TryGetValue(out string? s))
         return s;
      if (optional)
         return "";
      throw new CommandError("bad argument: " + key);
   }

   static string? OptStr(JsonObject args, string key) =>
      args[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

   /// <summary>
   /// Only JSON true or false pass; "true", 1 and 0 are rejected.
   /// </summary>
   static bool Bool(JsonObject args, string key) =>
      args[key] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False
         ? v.GetValue<bool>() : throw new CommandError("bad argument: " + key);

   /// <summary>
   /// Only a JSON number passes, read as a double.
   /// </summary>
   static double Num(JsonObject args, string key) =>
      args[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number
         ? v.GetValue<double>() : throw new CommandError("bad argument: " + key);

   static JsonObject Result(string result) => new() { ["result"] = result };

   void Dispatch(string role, string cmd, JsonObject args, Action<JsonNode?, string?> reply)
   {
      void Ok(JsonNode? value) => reply(value, null);

      switch (cmd)
      {
         case "getState":
            Ok(State(role));
            // HashSet.Add is true only on the first getState since the role attached or its page
            // ended. Progress and the last submenu show therefore replay once per page, not on
            // every state read.
            if (replayed.Add(role))
            {
               ReplayProgress(role);
               // The submenu page gets the last show it may have missed.
               if (role == "submenu" && lastSubmenuShow is { } show)
                  Send((JsonObject)show.DeepClone(), "submenu");
            }
            break;

         case "setSettings":
            UpdateSettings(args);
            Ok(Settings.ToJson());
            break;

         case "historyList":
            // A non-number limit means no limit. A number is truncated, so 20.9 becomes 20.
            int? limit = args["limit"] is JsonValue l && l.GetValueKind() == JsonValueKind.Number ? (int)l.GetValue<double>() : null;
            var items = History.List(OptStr(args, "query"), limit, HistoryItem.ParseIso(OptStr(args, "before")));
            Ok(new JsonArray([.. items.Select(i => (JsonNode?)i.ToJson())]));
            break;

         case "historyCopy":
         {
            var item = History.Item(Str(args, "id")) ?? throw new CommandError("no such item");
            // Without "which" the clean text is used. An item lacking the requested text reports
            // "no original".
            string text = item.Text(OptStr(args, "which") ?? "clean") ?? throw new CommandError("no original");
            Host.CopyText(text);
            Ok(null);
            break;
         }

         case "historyDelete":
         {
            string id = Str(args, "id");
            // An unknown id still gets a success reply, with no event sent.
            if (History.Delete(id))
            {
               Host.DeleteRecording(id);
               Send(Event("historyRemoved", ("id", id)));
            }
            Ok(null);
            break;
         }

         case "historyClear":
            History.Clear();
            Host.DeleteAllRecordings();
            Send(Event("historyCleared"));
            Ok(null);
            break;

         case "historyFlag":
         {
            bool flagged = Bool(args, "flagged");
            var item = History.SetFlagged(flagged, Str(args, "id")) ?? throw new CommandError("no such item");
            AppLog.Write($"History: {(flagged ? "marked" : "unmarked")} recognized wrong, {History.Items.Count(i => i.Flagged)} marked");
            Send(Event("historyChanged", ("item", item.ToJson())));
            Ok(item.ToJson());
            break;
         }

         case "historyInsertAgain":
         {
            var item = History.Item(Str(args, "id")) ?? throw new CommandError("no such item");
            string text = item.Text(OptStr(args, "which") ?? "clean") ?? throw new CommandError("no original");
            Run(async () => Ok(await Host.InsertAgain(text)), reply);
            break;
         }

         case "historyAddWord":
         {
            string w = Str(args, "word").Trim();
            string result;
            // A word must be non-empty after trimming, at most 64 by Settings.Length, absent
            // ignoring case, and the list must hold fewer than 500.
            if (w.Length == 0 || Settings.Length(w) > Settings.MaxWordLength)
               result = "invalid";
            else if (Settings.Words.Any(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase)))
               result = "known";
            else if (Settings.Words.Count >= Settings.MaxWords)
               result = "full";
            else
            {
               UpdateSettings(new JsonObject { ["words"] = new JsonArray([.. Settings.Words.Select(x => (JsonNode?)x), w]) });
               // If the committed settings do not hold the word, it is reported as full.
               result = Settings.Words.Contains(w) ? "added" : "full";
            }
            if (result == "added")
               Host.OnLearnedWord(w);
            Ok(Result(result));
            break;
         }

         case "permissionsStatus":
            Ok(Host.Permissions());
            break;

         case "permissionsRequest":
         {
            string kind = Str(args, "kind");
            Run(async () => Ok(await Host.RequestPermission(kind)), reply);
            break;
         }

         case "permissionsOpenPane":
            Host.OpenPane(Str(args, "kind"));
            Ok(null);
            break;

         case "finishOnboarding":
            // Onboarding is marked done before the reply, and the host hook runs only after the
            // page has its settings.
            UpdateSettings(new JsonObject { ["onboarded"] = true, ["onboardingStep"] = 0 });
            Ok(Settings.ToJson());
            Host.OnFinishOnboarding();
            break;

         case "micTest":
            Host.MicTest(Bool(args, "on"), role);
            Ok(null);
            break;

         case "keyCapture":
            Ok(Host.KeyCapture(Bool(args, "on"), role));
            break;

         case "fnAction":
            // This is always "none", matching fnAction in the state.
            Ok("none");
            break;

         case "openKeyboardSettings":
            Ok(null);
            break;

         case "openPlans":
            Host.OpenPlans();
            Ok(null);
            break;

         case "wisprPreview":
            reply(null, "dictionary unavailable");
            break;

         case "wisprImport":
            // This always reports an expired preview, since wisprPreview never makes one.
            reply(null, "preview expired");
            break;

         case "snippetsCommon":
         {
            var triggers = args["triggers"] as JsonArray ?? throw new CommandError("bad argument: triggers");
            // At most 201 flags are answered, in input order; for example, 250 triggers give 201
            // booleans. A non-string trigger counts as not common.
            Ok(new JsonArray([.. triggers.Take(201).Select(t => (JsonNode?)(t is JsonValue v && v.TryGetValue(out string? tr) && Host.IsCommonTrigger(tr)))]));
            break;
         }

         case "snippetsCSVPreview":
         {
            // Any earlier preview of this role is dropped first, even if this one fails or yields
            // no preview.
            pendingCSV.Remove(role);
            // Reading and parsing the file is host I/O, so this command resolves asynchronously.
            Run(async () =>
            {
               // This is captured before the await. The import compares against it to refuse a
               // preview made from snippets that have changed since.
               var before = Settings.Snippets.ToList();
               var result = await Host.SnippetsCSVPreview(before);
               if ((string?)result["kind"] == "preview" && result["preview"] is JsonObject p)
                  pendingCSV[role] = ((JsonArray)p["snippets"]!.DeepClone(), before, (string)p["id"]!);
               Ok(result);
            }, reply);
            break;
         }

         case "snippetsCSVImport":
         {
            string id = Str(args, "id");
            // An import needs the preview this role made last, the same id, and snippets unchanged
            // since that preview. Anything else is reported as expired.
            if (!pendingCSV.TryGetValue(role, out var pending) || pending.id != id
                || !pending.before.SequenceEqual(Settings.Snippets))
               throw new CommandError("preview expired");
            // The preview is removed before applying, so it can be imported only once.
            pendingCSV.Remove(role);
            var combined = Settings.Snippets.Select(s => (JsonNode?)new JsonObject { ["trigger"] = s.Trigger, ["text"] = s.Text }).ToList();
            // The pending nodes are cloned again, so the kept array is never re-parented into the
            // new settings object.
            combined.AddRange(pending.snippets.Select(n => (JsonNode?)n?.DeepClone()));
            var snippets = new JsonArray([.. combined]);
            UpdateSettings(new JsonObject { ["snippets"] = snippets });
            AppLog.Write($"Snippets: {pending.snippets.Count} added from a CSV file, {Settings.Snippets.Count} in all");
            Ok(Settings.ToJson());
            break;
         }

         case "exportDiagnostics":
         case "exportRecordings":
         {
            // One export at a time — a second gesture while the first is still
            // running reports busy rather than starting a parallel one.
            if (exporting)
            {
               Ok(new JsonObject { ["kind"] = "failed", ["reason"] = "busy" });
               break;
            }
            // The flag is set before Run starts and cleared in finally, so a failed export frees
            // the next one. One flag covers both export kinds.
            exporting = true;
            Run(async () =>
            {
               try { Ok(await Host.Export(cmd == "exportDiagnostics" ? "diagnostics" : "recordings")); }
               finally { exporting = false; }
            }, reply);
            break;
         }

         case "deleteModels":
         {
            Run(async () =>
            {
               var gone = await Host.DeleteModels();
               // A null result from the host means busy.
               if (gone is null)
                  reply(null, "busy");
               else
                  Ok(gone);
            }, reply);
            break;
         }

         case "downloadModel":
         case "stopModelDownload":
         {
            string model = Str(args, "model");
            // An unknown name is answered "unavailable" and logged as "unknown" rather than
            // echoed. deleteModel below rejects it as a bad argument instead.
            bool known = Selnerex.Speech.ModelCatalog.Keys.Contains(model);
            string result = !known ? "unavailable" : cmd == "downloadModel" ? Host.DownloadModel(model) : Host.StopModelDownload(model);
            AppLog.Write($"Models: {cmd} {(known ? model : "unknown")} → {result}");
            Ok(Result(result));
            break;
         }

         case "deleteModel":
         {
            string model = Str(args, "model");
            if (!Selnerex.Speech.ModelCatalog.Keys.Contains(model))
               throw new CommandError("bad argument: model");
            Run(async () =>
            {
               var progress = await Host.DeleteModel(model);
               if (progress is null)
                  reply(null, "busy");
               else
                  Ok(progress);
            }, reply);
            break;
         }

         case "openWindow":
            // The reply goes out before the window opens.
            Ok(null);
            Host.OpenWindow(OptStr(args, "section"));
            break;

         case "openOnboarding":
            Ok(null);
            Host.OpenOnboarding();
            break;

         case "setLaunchAtLogin":
            Ok(Host.SetLaunchAtLogin(Bool(args, "on")));
            break;

         case "hidePillForAnHour":
            Host.HidePillForAnHour();
            Ok(null);
            break;

         case "exportLists":
            Run(async () => Ok(Result(await Host.ExportLists())), reply);
            break;

         case "deleteAllData":
            DeleteAllData();
            Ok(null);
            break;

         case "checkForUpdates":
            Ok(Result(Host.CheckForUpdates() ? "started" : "unavailable"));
            break;

         case "installUpdate":
            Ok(Result(Host.InstallUpdate() ? "started" : "unavailable"));
            break;

         case "reportProblem":
            Run(async () => Ok(Result(await Host.ReportProblem(args))), reply);
            break;

         case "contactSupport":
            Ok(Result(Host.ContactSupport(OptStr(args, "topic") ?? "support")));
            break;

         case "openHelpLink":
            PageView.OpenOutside(OptStr(args, "which") == "site"
               ? "https://help.example/selnerex/"
               : "https://help.example/selnerex/#questions");
            Ok(null);
            break;

         case "resizeMenu":
            Host.ResizeMenu(Num(args, "height"));
            Ok(null);
            break;

         case "menuAction":
         {
            string action = Str(args, "action");
            // The reply goes out before the action is logged and run.
            Ok(null);
            AppLog.Write("Menu: " + action);
            Host.MenuAction(action);
            break;
         }

         case "windowChromeLayout":
            Ok(Host.WindowChrome(args));
            break;

         case "submenu":
         {
            // Only "mic" or "langs" open a submenu; any other value becomes null.
            string? open = args["open"] is JsonValue o && o.TryGetValue(out string? s) && s is "mic" or "langs" ? s : null;
            double top = 0, height = 0;
            if (args["row"] is JsonObject row)
            {
               // A missing row leaves both values at 0. A non-numeric top or height throws here
               // and is answered "failed".
               top = row["top"] is JsonValue t ? t.GetValue<double>() : 0;
               height = row["height"] is JsonValue h ? h.GetValue<double>() : 0;
            }
            // Only JSON true sets focus.
            bool focus = args["focus"] is JsonValue f && f.GetValueKind() == JsonValueKind.True;
            string requested = Host.Submenu(open, top, height, focus);
            // Only ever to the submenu, and remembered for its replay.
            if (open is not null)
            {
               var show = Event("submenuShow", ("open", open), ("focus", focus));
               // The stored event is never sent itself; clones go out, so it stays free for the
               // replay in getState.
               lastSubmenuShow = show;
               Send((JsonObject)show.DeepClone(), "submenu");
            }
            Ok(new JsonObject { ["side"] = requested });
            break;
         }

         case "submenuHeight":
            Host.SubmenuHeight(Num(args, "height"));
            Ok(null);
            break;

         case "submenuBack":
            SubmenuWentBack();
            Ok(null);
            break;

         case "getStats":
            Ok(new JsonObject { ["days"] = Stats.Days() });
            break;

         case "resetStats":
            Stats.Reset();
            AppLog.Write("Stats: reset");
            Ok(null);
            break;

         case "shareStatsImage":
         {
            string png = Str(args, "png");
            string via = Str(args, "via");
            Run(async () => Ok(Result(await Host.ShareStatsImage(png, via))), reply);
            break;
         }

         case "billingStatus" or "referralApply" or "referralShare":
         case "billingRestore" or "referralStatus" or "billingCheckout":
            if (Billing is null)
            {
               // The referral commands reply "not-configured", the others "not configured".
               reply(null, cmd.StartsWith("referral") ? "not-configured" : "not configured");
               break;
            }
            Run(async () =>
            {
               // Billing's own value and error reach the page unchanged.
               var (value, error) = await Billing.Handle(role, cmd, args);
               reply(value, error);
            }, reply);
            break;

         case "accountDelete" or "accountExport" or "accountSignIn" or "accountVerify":
         case "accountResend" or "accountCancel" or "accountProfile" or "accountSignOut":
         case "accountCheckLink" or "syncNow":
            if (Accounts is null)
            {
               // A missing accounts service is answered as a normal result, not an error.
               Ok(Result("notConfigured"));
               break;
            }
            Run(async () => Ok(Result(await Accounts.Handle(cmd, args))), reply);
            break;

         default:
            reply(null, "unknown command: " + cmd);
            break;
      }
   }

   /// <summary>
   /// Runs an async command handler. Any unexpected failure is logged (the type
   /// only) and answered with a generic error rather than leaving the message
   /// unanswered.
   /// </summary>
   static async Task Run(Func<Task> work, Action<JsonNode?, string?> reply)
   {
      // Dispatch does not await this task, so every failure has to be answered here.
      try
      {
         await work();
      }
      catch (CommandError ex)
      {
         reply(null, ex.Message);
      }
      catch (Selnerex.Cloud.CloudCommandException ex)
      {
         reply(null, ex.Message);
      }
      catch (Exception ex)
      {
         AppLog.Write("Bridge: async command failed (" + ex.GetType().Name + ")");
         reply(null, "failed");
      }
   }

   // -------------------------------------------------------- submenu control

   /// <summary>The submenu went back — once the host closed it, the main page
   /// is told.</summary>
   public void SubmenuWentBack()
   {
      // The main page hears of the close only when the host reports that it closed the submenu.
      if (!Host.SubmenuBack())
         return;
      Send(Event("submenuClosed", ("back", true)), "main");
   }

   /// <summary>The pointer entered or left the open submenu — keeps the main
   /// page's row in step.</summary>
   public void SubmenuPointer(bool inside) =>
      Send(Event("submenuHover", ("inside", inside)), "main");

   /// <summary>Where the submenu's pointer is now. Null while either
   /// coordinate is unknown.</summary>
   public void SubmenuPointerMoved(double? x, double? y) =>
      Send(Event("submenuPointer", ("at", x is not null && y is not null ? new JsonObject { ["x"] = x.Value, ["y"] = y.Value } : null)), "submenu");

   // ----------------------------------------------------------------- delete

   /// <summary>Everything the app stored, then back to the first-run state.</summary>
   void DeleteAllData()
   {
      // History, recordings and Stats are cleared first, and historyCleared goes out before the
      // settings reset.
      History.Clear();
      Host.DeleteAllRecordings();
      Stats.Reset();
      Send(Event("historyCleared"));
      // Commit replaces the whole settings, and it also sends the settings event.
      Commit(Settings.AfterDataDeleted());
      Accounts?.DataDeletedOnThisPC();
      Host.OnDeleteAllData();
      AppLog.Write("Data: all deleted on this PC");
   }
}
