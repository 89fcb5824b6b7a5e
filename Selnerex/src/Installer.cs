namespace Selnerex;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Selnerex.Install;

// Installer adapts the Windows host to Selnerex.Install's decisions: the
// shortcut through IShellLink, the Apps entry in the registry, the recycle
// through SHFileOperation and the prompts as TaskDialog.
public static partial class Installer
{
	/// <summary>
	/// A Russian UI culture gets "ru"; every other culture gets "en".
	/// </summary>
	static string Lang => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

	static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	static string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

	// AtLaunch gathers this process's install facts and lets InstallFlow
	// decide what happens to the launch; it returns false when the install
	// step is skipped.
	public static bool AtLaunch(string[] args)
	{
		if (!OperatingSystem.IsWindows())
			return false;
		var exe = Environment.ProcessPath;
		if (exe is null)
			return false;
		try
		{
			var localData = LocalAppData;
			// own stays 0 when the metadata is missing or not plain digits, because
			// NumberStyles.None rejects signs, spaces and separators.
			long own = 0;
			_ = long.TryParse(AppHost.Metadata("SelnerexBuild"),
				NumberStyles.None, CultureInfo.InvariantCulture, out own);
			var facts = new InstallFacts
			{
				ExePath = exe,
				LocalAppData = localData,
				ProgramFolders = new[]
				{
					Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
					Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
				},
				SingleFile = AppHost.IsSingleFile(),
				OwnBuild = own,
				Args = args,
				OptedOut = Environment.GetEnvironmentVariable("SDR_NO_INSTALL") == "1",
			};
			// When the first decision is already Install, the flow runs with these facts and an
			// empty place. Otherwise the installed copy and the declined list are added and the
			// place is classified first.
			var first = InstallRules.Decide(facts);
			if (first.Kind == InstallVerdictKind.Install)
				return InstallFlow.AtLaunch(facts, AppHost.Version(), RoamingAppData,
					Environment.ProcessId, "",
					new WindowsInstallSystem(), new WindowsInstallUi(), AppLog.Write);
			var installed = InstallRules.InstalledExe(localData);
			facts = facts with
			{
				Installed = File.Exists(installed)
					? new InstalledCopy(BundleIdentity.Read(installed)?.Build)
					: null,
				Declined = InstallState.LoadDeclined(Paths.InstallState),
			};
			return InstallFlow.AtLaunch(facts, AppHost.Version(), RoamingAppData,
				Environment.ProcessId, PlaceKind(exe),
				new WindowsInstallSystem(), new WindowsInstallUi(), AppLog.Write);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException
			or COMException or Win32Exception or InvalidOperationException)
		{
			AppLog.Write("Install: skipped (" + e.GetType().Name + ")");
			return false;
		}
	}

	// the --uninstall branch: runs the uninstall flow and returns its exit code.
	public static int Uninstall()
	{
		var code = InstallFlow.Uninstall(LocalAppData, RoamingAppData,
			new WindowsInstallSystem(), new WindowsInstallUi(), AppLog.Write);
		// The log is flushed before the code is handed back, as the uninstall branch ends with
		// that code.
		AppLog.Flush();
		return code;
	}

	// AfterInstall sends the original file to the Recycle Bin in the
	// background when the rules allow it, and logs what became of it.
	public static void AfterInstall(string original)
	{
		var exe = Environment.ProcessPath;
		if (exe is null)
			return;
		// AfterInstall returns at once. Nothing waits for the recycle, and its outcome only
		// reaches the log.
		_ = Task.Run(() =>
		{
			string detail;
			if (!File.Exists(original))
				detail = "already gone";
			else if (!InstallRules.MayRecycle(original, DriveOf(original), exe))
				detail = "kept (a network drive or a removable disk)";
			else
				detail = RecycleBin.Send(original) ? "in the Recycle Bin" : "kept (it could not be moved)";
			AppLog.Write("Install: running the installed copy, the original " + detail);
		});
	}

	// RefreshEntry rewrites the Apps entry at startup when this process is
	// the installed copy.
	public static void RefreshEntry()
	{
		if (!OperatingSystem.IsWindows())
			return;
		var exe = Environment.ProcessPath;
		if (exe is null || !InstallRules.SamePath(exe, InstallRules.InstalledExe(LocalAppData)))
			return;
		// With false, an existing InstallDate is kept and one is written only when missing.
		try { WindowsInstallSystem.WriteEntry(exe, AppHost.Version(), false); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException
			or SecurityException)
		{
			AppLog.Write("Install: the Apps entry could not be updated (" + e.GetType().Name + ")");
		}
	}

	// the drive type of a path's root; UNC paths count as network drives,
	// and null means the question could not be answered.
	static DriveType? DriveOf(string path)
	{
		try
		{
			var root = Path.GetPathRoot(path);
			// A UNC root such as \\server\share skips DriveInfo and counts as a network drive, and
			// so does an empty or null root.
			return root is { Length: > 0 } && !root.StartsWith("\\\\", StringComparison.Ordinal)
				? new DriveInfo(root).DriveType
				: DriveType.Network;
		}
		catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	// PlaceKind classifies where the running file lies for the install
	// question, from the Downloads and Desktop folders and the file's drive.
	static string PlaceKind(string exe)
	{
		// the real Downloads folder, not the UserProfile\Downloads guess
		string? downloads = null;
		try
		{
			// Downloads stays null when the shell call fails, and InstallRules then classifies
			// without it.
			downloads = KnownFolders.Downloads();
		}
		catch (Exception e) when (e is COMException or ExternalException)
		{
		}
		return InstallRules.PlaceKind(exe, downloads,
			Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DriveOf(exe));
	}

	// the prompts: a TaskDialog, or a plain message box when it cannot be shown
	sealed class WindowsInstallUi : IInstallUi
	{
		public bool AskInstall(bool replacing) => Ask(InstallText.AskTitle,
			InstallText.AskMessage.For(Lang) + (replacing ? " " + InstallText.AskReplace.For(Lang) : ""),
			InstallText.Install, InstallText.NotNow);

		public bool ConfirmUninstall() => Ask(InstallText.UninstallTitle,
			InstallText.UninstallMessage.For(Lang), InstallText.UninstallAct, InstallText.Cancel);

		public void InstallFailed()
		{
			try
			{
				// TaskDialog needs the common controls that visual styles enable. Where it still
				// cannot be shown, the WPF message box below takes over.
				Application.EnableVisualStyles();
				var ok = new TaskDialogButton(InstallText.Ok.For(Lang));
				var page = new TaskDialogPage
				{
					Caption = "Selnerex", Heading = InstallText.FailedTitle.For(Lang),
					Text = InstallText.FailedMessage.For(Lang), Icon = TaskDialogIcon.Warning,
				};
				page.Buttons.Add(ok);
				page.AllowCancel = true;
				TaskDialog.ShowDialog(page);
			}
			catch (Exception e) when (e is InvalidOperationException or Win32Exception or EntryPointNotFoundException)
			{
				System.Windows.MessageBox.Show(InstallText.FailedTitle.For(Lang) + "\n\n"
					+ InstallText.FailedMessage.For(Lang),
					"Selnerex", System.Windows.MessageBoxButton.OK,
					System.Windows.MessageBoxImage.Warning);
			}
		}

		bool Ask(InstallText heading, string text, InstallText yes, InstallText no)
		{
			try
			{
				Application.EnableVisualStyles();
				var act = new TaskDialogButton(yes.For(Lang));
				var keep = new TaskDialogButton(no.For(Lang));
				var page = new TaskDialogPage
				{
					Caption = "Selnerex", Heading = heading.For(Lang),
					Text = text, Icon = TaskDialogIcon.Information,
				};
				page.Buttons.Add(act);
				page.Buttons.Add(keep);
				// Only act returns true, so Escape, closing the dialog or the other button all
				// answer no.
				page.DefaultButton = act;
				page.AllowCancel = true;
				return TaskDialog.ShowDialog(page) == act;
			}
			catch (Exception e) when (e is InvalidOperationException or Win32Exception or EntryPointNotFoundException)
			{
				return System.Windows.MessageBox.Show(heading.For(Lang) + "\n\n" + text,
					"Selnerex", System.Windows.MessageBoxButton.YesNo,
					System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
			}
		}
	}

	// the Windows footprint itself
	sealed class WindowsInstallSystem : IInstallSystem
	{
		public void CopyVerified(string source, string destination)
		{
			InstallCopy.Verified(source, destination, null);
		}

		public void CreateShortcut(string shortcut, string target) => Shortcut.Create(shortcut, target);

		public void WriteUninstallEntry(string exe, string version)
			=> WriteEntry(exe, version, true);

		public static void WriteEntry(string exe, string version, bool installDate)
		{
			// The entry lives under HKCU, so it needs no elevation. CreateSubKey opens the key if
			// it already exists.
			using var key = Registry.CurrentUser.CreateSubKey(
				@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Selnerex");
			key.SetValue("DisplayName", "Selnerex");
			key.SetValue("DisplayVersion", version);
			key.SetValue("Publisher", "Selnerex");
			key.SetValue("DisplayIcon", $"{exe},0");
			key.SetValue("InstallLocation", Path.GetDirectoryName(exe));
			// The path is quoted so spaces in it survive, and --uninstall leads into Uninstall.
			key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
			key.SetValue("URLInfoAbout", "https://vendor.example/");
			key.SetValue("NoModify", 1, RegistryValueKind.DWord);
			key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			// The size is in KiB, capped to fit a DWORD: a 150,000,000-byte exe gives 146484.
			key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, new FileInfo(exe).Length / 1024),
				RegistryValueKind.DWord);
			// The date is always written at install and kept on later refreshes. The format is
			// eight digits, year then month then day.
			if (installDate || key.GetValue("InstallDate") is null)
				key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
		}

		// PointRegistrationsAt points the open-at-login entry and the link
		// handler at the given copy.
		public void PointRegistrationsAt(string exe)
		{
			Platform.LoginItem.PointAt(exe);
			Platform.DeepLinks.Register(exe);
		}

		public bool Start(string exe, string[] args)
		{
			try
			{
				// ArgumentList passes each argument separately and quoted, and the working
				// directory is the copy's own folder.
				var start = new ProcessStartInfo(exe) { UseShellExecute = false,
					WorkingDirectory = Path.GetDirectoryName(exe)! };
				foreach (var a in args)
					start.ArgumentList.Add(a);
				using var p = Process.Start(start);
				// True only means a process was created, not that it went on running.
				return p is not null;
			}
			catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
			{
				AppLog.Write("Install: starting the installed copy failed (" + e.GetType().Name + ")");
				return false;
			}
		}

		public void SaveDeclined(IReadOnlyList<string> declined)
			=> InstallState.SaveDeclined(Paths.InstallState, declined);

		public bool QuitRunning() => Program.QuitRunningInstance(TimeSpan.FromSeconds(20));

		// RemoveRegistrations removes the login entry, the link handler, the
		// Start menu shortcut and the Apps entry; a step that fails is logged
		// and the others still run.
		public void RemoveRegistrations(string shortcut)
		{
			// Only these four exception kinds are caught; any other kind stops the remaining
			// steps.
			void Try(string what, Action step)
			{
				try
				{
					step();
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException
					or SecurityException or ArgumentException)
				{
					AppLog.Write($"Uninstall: {what} not removed ({e.GetType().Name})");
				}
			}
			Try("Open at login", () => Platform.LoginItem.Set(false));
			// With false, DeleteSubKeyTree does not throw when the key is already gone, so
			// repeating an uninstall stays quiet.
			Try("the link handler", () => Registry.CurrentUser.DeleteSubKeyTree(
				@"Software\Classes\selnerex", false));
			Try("the Start menu shortcut", () =>
			{
				if (File.Exists(shortcut))
					File.Delete(shortcut);
			});
			Try("the Apps entry", () => Registry.CurrentUser.DeleteSubKeyTree(
				@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Selnerex", false));
		}

		// ScheduleRemoval starts a hidden helper that, for about fifteen
		// seconds, retries removing the install folder and the single-file
		// extraction folder once this process has let go of them. The folders
		// reach the helper through its environment; cmd is named by its
		// absolute System32 path.
		public bool ScheduleRemoval(string installDir)
		{
			// No helper starts unless the folder exists and ends in Programs\Selnerex, because the
			// helper deletes the whole tree.
			if (!Directory.Exists(installDir)
				|| !installDir.EndsWith(Path.Combine("Programs", "Selnerex"), StringComparison.OrdinalIgnoreCase))
				return false;
			// A null ProcessPath falls back to the leaf "Selnerex".
			var leaf = Path.GetFileNameWithoutExtension(
				Environment.ProcessPath ?? "Selnerex.exe");
			var extraction = UninstallHelper.ExtractionFolder(AppContext.BaseDirectory, leaf, installDir);
			try
			{
				// Each of the 15 rounds waits about one second through ping -n 2, then removes the
				// extraction folder and the install folder, and stops once the install folder is
				// gone. Passing the paths through the environment keeps them out of the command
				// line's quoting. The temp working directory keeps cmd from holding the install
				// folder as its current directory.
				using var p = Process.Start(new ProcessStartInfo(
					Path.Combine(Environment.SystemDirectory, "cmd.exe"),
					"/d /q /c \"for /l %i in (1,1,15) do @(ping -n 2 127.0.0.1 >nul & rmdir /s /q \"%SDR_UNINSTALL_EXTRACT%\" 2>nul & rmdir /s /q \"%SDR_UNINSTALL_DIR%\" 2>nul & if not exist \"%SDR_UNINSTALL_DIR%\" exit /b 0)\"")
				{
					UseShellExecute = false, CreateNoWindow = true,
					WorkingDirectory = Path.GetTempPath(),
					Environment = { ["SDR_UNINSTALL_DIR"] = installDir, ["SDR_UNINSTALL_EXTRACT"] = extraction },
				});
				return p is not null;
			}
			catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
			{
				AppLog.Write("Uninstall: the removal helper did not start (" + e.GetType().Name + ")");
				return false;
			}
		}
	}

	// the Start menu shortcut through IShellLinkW
	static partial class Shortcut
	{
		public static void Create(string shortcut, string target)
		{
			// Creates the Start menu folder when absent; this does nothing if it already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
			var link = (IShellLinkW)new ShellLink();
			try
			{
				link.SetPath(target);
				link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
				link.SetDescription("Selnerex");
				link.SetIconLocation(target, 0);
				((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcut, true);
			}
			finally
			{
				// The COM object is released even when a setter or Save throws.
				_ = Marshal.FinalReleaseComObject(link);
			}
		}

		/// <summary>
		/// An IUnknown interface binds by vtable slot, so these methods must keep IShellLinkW's
		/// exact order. The unused getters hold their slots.
		/// </summary>
		[ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IShellLinkW
		{
			void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max,
				nint findData, int flags);

			void GetIDList(out nint list);

			void SetIDList(nint list);

			void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);

			void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);

			void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);

			void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);

			void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);

			void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);

			void GetHotkey(out short key);

			void SetHotkey(short key);

			void GetShowCmd(out int cmd);

			void SetShowCmd(int cmd);

			void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int max,
				out int index);

			void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);

			void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);

			void Resolve(nint hwnd, int flags);

			void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
		}
	}

	// a silent, undo-able send to the Recycle Bin through SHFileOperation
	static class RecycleBin
	{
		const uint Delete = 3;
		const ushort Silent = 4, NoConfirmation = 16, AllowUndo = 64, NoErrorUi = 1024;

		/// <summary>
		/// Field order and the Unicode charset must match SHFILEOPSTRUCTW for the call to read the
		/// right fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct FileOp
		{
			public nint Window;
			public uint Function;
			public string From;
			public string? To;
			public ushort Flags;
			[MarshalAs(UnmanagedType.Bool)]
			public bool Aborted;
			public nint Mappings;
			public string? Title;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern int SHFileOperation(ref FileOp op);

		public static bool Send(string path)
		{
			// From is a double-null-terminated list: the marshaller adds one terminator and this
			// '\0' adds the other.
			var op = new FileOp { Function = Delete, From = path + '\0',
				Flags = (ushort)(Silent | NoConfirmation | AllowUndo | NoErrorUi) };
			// A zero return alone is not taken as success; the operation must not be aborted and
			// the file must be gone.
			return SHFileOperation(ref op) == 0 && !op.Aborted && !File.Exists(path);
		}
	}

	// the real Downloads folder through SHGetKnownFolderPath with
	// FOLDERID_Downloads
	internal static class KnownFolders
	{
		static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

		[DllImport("shell32.dll")]
		static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
			nint token, out nint path);

		public static string? Downloads()
		{
			// A failing HRESULT yields null. On success, the caller frees the returned buffer with
			// CoTaskMemFree.
			if (SHGetKnownFolderPath(DownloadsId, 0, nint.Zero, out var pointer) != 0)
				return null;
			try
			{
				return Marshal.PtrToStringUni(pointer);
			}
			finally
			{
				Marshal.FreeCoTaskMem(pointer);
			}
		}
	}
}
