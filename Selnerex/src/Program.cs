namespace Selnerex;

public static class Program {
	const string PipeName = "Selnerex.Windows.Activate";
	const string MutexName = @"Local\Selnerex.Windows.App";

	[STAThread]
	public static int Main(string[] args) {
		// Before anything that opens the data store: it must point somewhere writable.
		if (Value(args, "--data-dir") is { } root) Selnerex.Paths.Root = root;
		if (args.Contains("--uninstall")) return Installer.Uninstall();
		if (args.Contains("--selftest")) return SelfTest.Run(Value(args, "--selftest"));
		if (Value(args, "--pill-states") is { } pillDir) return PillStates(pillDir);

		// This process IS the update now: wait for the one that applied it to step aside,
		// or this would forward its own relaunch to that process and exit silently.
		var updatedFrom = Selnerex.Updates.UpdateLaunch.AfterPid(args);
		if (updatedFrom is { } pid) Selnerex.Updates.UpdateLaunch.WaitForExit(pid, TimeSpan.FromSeconds(60));

		// isFirst is false when another process already holds the name, and then ownership is not
		// granted.
		var single = new System.Threading.Mutex(true, MutexName, out var isFirst);
		try {
			if (!isFirst && updatedFrom is not null)
				// The update is applied, so the new version must take over rather than
				// find itself already running.
				isFirst = TakeOver(single);
			if (!isFirst) {
				Forward(args);
				return 0;
			}
			if (Installer.AtLaunch(args)) { Selnerex.AppLog.Flush(); return 0; }
			// Closing windows does not end the process; only an explicit Shutdown does.
			var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
			// One bad handler must never take the process down.
			app.DispatcherUnhandledException += (_, e) => {
				AppLog.Write("Crash avoided: " + e.Exception.GetType().Name);
				e.Handled = true;
			};
			System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
				AppLog.Write("Fatal: " + (e.ExceptionObject as System.Exception)?.GetType().Name);
			app.Startup += (_, _) => {
				var host = new AppHost {
					UpdatedFrom = Selnerex.Updates.UpdateLaunch.UpdatedFrom(args),
					InstalledFrom = Selnerex.Install.InstallRules.InstalledFromPath(args)
				};
				host.Start(args.Contains("--background"));
				var visible = Selnerex.Updates.UpdateLaunch.Visible(args);
				// Arguments carried through the update are handled as if a later launch had
				// forwarded them.
				if (visible.Length > 0) host.HandleArgs(visible);
				Listen(host);
			};
			app.Run();
			return 0;
		} finally {
			single?.Dispose();
		}
	}

	/// Asks a running instance to `--quit`: is it gone within `wait`?
	internal static bool QuitRunningInstance(TimeSpan wait) {
		using var single = new System.Threading.Mutex(false, MutexName);
		// An abandoned mutex counts as taken, because the holder exited without releasing it.
		bool Take(TimeSpan t) { try { return single.WaitOne(t); } catch (System.Threading.AbandonedMutexException) { return true; } }
		var free = Take(TimeSpan.Zero);
		if (!free) {
			Forward(new[] { "--quit" });
			free = Take(wait);
		}
		// Released at once: the caller only needs to know the instance is gone, not to hold the
		// name.
		if (free) single.ReleaseMutex();
		return free;
	}

	/// Waiting for an instance we are replacing, bounded: a wedged process that holds
	/// forever must not hold a needed update hostage.
	static bool TakeOver(System.Threading.Mutex single) {
		try { return single.WaitOne(TimeSpan.FromSeconds(15)); }
		catch (System.Threading.AbandonedMutexException) { return true; }
	}

	static string? Value(string[] args, string name) {
		var i = Array.IndexOf(args, name);
		// A flag at the end, or followed by another flag, has no value. For example, "--data-dir
		// --background" gives null.
		return i < 0 || i + 1 >= args.Length || args[i + 1].StartsWith("--") ? null : args[i + 1];
	}

	static int PillStates(string dir) {
		var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
		var code = 1;
		app.Startup += (_, _) => {
			// Shutdown in finally, so a throwing render still ends the loop and returns 1.
			try { code = PillRender.Render(dir) ? 0 : 1; } finally { app.Shutdown(); }
		};
		app.Run();
		return code;
	}

	static void Forward(string[] args) {
		try {
			using var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out);
			// Waits 1.5 s for a listener. Any failure is swallowed, so this launch still exits
			// quietly.
			client.Connect(timeout: 1500);
			// The whole argument list goes as one JSON array. The listener reads to end of stream,
			// so closing the client marks the end of the message.
			var bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(args));
			client.Write(bytes, 0, bytes.Length);
		} catch (Exception) { /* nothing to forward to */ }
	}

	static void Listen(AppHost host) {
		new System.Threading.Thread(() => {
			while (true) {
				try {
					// One server at a time, recreated after each message. CurrentUserOnly limits
					// clients to the same user.
					using var server = new System.IO.Pipes.NamedPipeServerStream(PipeName,
						System.IO.Pipes.PipeDirection.In, maxNumberOfServerInstances: 1,
						System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.CurrentUserOnly);
					server.WaitForConnection();
					using var reader = new System.IO.StreamReader(server, System.Text.Encoding.UTF8);
					var json = reader.ReadToEnd();
					var args = System.Text.Json.JsonSerializer.Deserialize<string[]>(json) ?? [];
					// BeginInvoke (not Send): the pipe thread must not wait on the UI.
					_ = System.Windows.Application.Current.Dispatcher.BeginInvoke(() => host.HandleArgs(args));
				} catch (Exception) {
					// A short pause after a failure keeps a repeatedly failing pipe from spinning
					// the loop.
					System.Threading.Thread.Sleep(200);
				}
			}
		}) { IsBackground = true, Name = "Selnerex activation" }.Start();
	}
}
