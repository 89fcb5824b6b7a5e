using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Selnerex.Insert;

/// <summary>
/// Reads the focused field through UI Automation, within a time budget: the app, the text around
/// the caret, the selection, and what InsertPlan decides with. A read that runs out of time or
/// fails says so in the context (FieldRead) rather than guessing.
/// </summary>
public static class ContextReader
{
	const int MaxBefore = 1200, MaxAfter = 400, MaxSelection = 4000;

	public static async Task<DictationContext> ReadAsync(int budgetMs)
	{
		var (pid, app, appId) = Foreground();
		var read = Task.Run(() => Read(pid, app, appId));
		if (await Task.WhenAny(read, Task.Delay(budgetMs)) == read) return read.Result;
		// The app is slow to answer: what is known without it goes on, marked as timed out.
		return new DictationContext { AppName = app, AppId = appId, ProcessId = pid, Read = FieldRead.Timeout };
	}

	/// The foreground window's process, its display name and its lower-case executable name.
	static (uint Pid, string App, string AppId) Foreground()
	{
		GetWindowThreadProcessId(Selnerex.Shell.Native.GetForegroundWindow(), out var pid);
		try
		{
			using var process = System.Diagnostics.Process.GetProcessById((int)pid);
			var exe = Path.GetFileName(process.MainModule?.FileName ?? process.ProcessName + ".exe").ToLowerInvariant();
			var name = process.MainModule?.FileVersionInfo.FileDescription is { Length: > 0 } description ? description : process.ProcessName;
			return (pid, name, exe);
		}
		// An elevated or closing process keeps its name to itself.
		catch (Exception) { return (pid, "", ""); }
	}

	static DictationContext Read(uint pid, string app, string appId)
	{
		// Our own windows are web pages whose tree says little; they are known to be ours.
		if (pid == Environment.ProcessId)
			return new DictationContext { AppName = "Selnerex", AppId = appId, ProcessId = pid, Read = FieldRead.Own, Editable = true };
		try
		{
			var element = AutomationElement.FocusedElement;
			if (element is null || (uint)element.Current.ProcessId != pid)
				return new DictationContext { AppName = app, AppId = appId, ProcessId = pid, Read = FieldRead.Ok };
			var secure = element.Current.IsPassword;
			var role = element.Current.ControlType.Id;
			string before = "", after = "", selection = "";
			bool editable = false, multiline = false;
			if (!secure && element.TryGetCurrentPattern(TextPattern.Pattern, out var p))
			{
				var text = (TextPattern)p;
				var ranges = text.GetSelection();
				// Without a value pattern the caret's own text says whether it can be written.
				editable = element.GetCurrentPropertyValue(ValuePattern.IsReadOnlyProperty, true) is bool readOnly
					? !readOnly
					: ranges.Length > 0 && ranges[0].GetAttributeValue(TextPattern.IsReadOnlyAttribute) is false;
				if (ranges.Length > 0)
				{
					var caret = ranges[0];
					selection = caret.GetText(MaxSelection);
					// Only the stretch before the caret is read, so a long document stays within the budget.
					var head = caret.Clone();
					head.MoveEndpointByRange(TextPatternRangeEndpoint.End, caret, TextPatternRangeEndpoint.Start);
					head.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -MaxBefore);
					before = head.GetText(MaxBefore);
					var tail = text.DocumentRange.Clone();
					tail.MoveEndpointByRange(TextPatternRangeEndpoint.Start, caret, TextPatternRangeEndpoint.End);
					after = tail.GetText(MaxAfter);
				}
				multiline = role == ControlType.Document.Id || before.Contains('\n') || after.Contains('\n');
			}
			else if (!secure && element.TryGetCurrentPattern(ValuePattern.Pattern, out var v))
			{
				var value = (ValuePattern)v;
				editable = !value.Current.IsReadOnly;
				before = value.Current.Value is { } all && all.Length > MaxBefore ? all[^MaxBefore..] : value.Current.Value ?? "";
			}
			return new DictationContext
			{
				AppName = app, AppId = appId, ProcessId = pid, Read = FieldRead.Ok, Role = role,
				ElementId = element.GetRuntimeId(), Secure = secure, Editable = editable, Multiline = multiline,
				Before = secure ? "" : before, After = secure ? "" : after, Selection = secure ? "" : selection,
			};
		}
		catch (Exception e) when (e is COMException or ElementNotAvailableException or InvalidOperationException)
		{
			return new DictationContext { AppName = app, AppId = appId, ProcessId = pid, Read = FieldRead.RpcFailure };
		}
	}

	[DllImport("user32.dll")]
	static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
}
