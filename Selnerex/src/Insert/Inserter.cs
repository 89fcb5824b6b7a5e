using System.Runtime.InteropServices;
using Selnerex.Platform;

namespace Selnerex.Insert;

/// <summary>
/// Puts text into the focused field: reads the focus again, lets InsertPlan decide, writes the
/// clipboard through the one ClipboardKeeper, sends Ctrl+V, and gives the user's clipboard back
/// after the plan's delay. What can't go through the clipboard is typed in TypingPieces.
/// </summary>
public static class Inserter
{
	const ushort VK_CONTROL = 0x11, VK_V = 0x56, VK_DELETE = 0x2E, VK_RETURN = 0x0D;
	const uint KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4;

	static readonly ClipboardKeeper keeper = new(new SystemClipboard());

	public static async Task<InsertOutcome> InsertAsync(string text, DictationContext saved,
		Func<DictationContext, string>? refit, bool edit)
	{
		var now = await ContextReader.ReadAsync(150);
		var (before, after, knownApp) = (saved.Facts, now.Facts, PasteTargets.Listed(saved.AppId));
		var env = InsertPlan.Environment(before, after, now.ProcessId == saved.ProcessId, knownApp);
		var decision = InsertPlan.Decide(text, before, env, knownApp, now.ProcessId == Environment.ProcessId);
		if (edit) decision = InsertPlan.ForEdit(decision, before, env);
		// Where the caret still stands in the field, the text is fitted to what is around it now.
		if (refit is not null && InsertPlan.Fit(decision, before, env) != FitAt.None) text = refit(now);

		switch (decision.Action)
		{
			case InsertAction.Refuse:
				return InsertOutcome.Refused(decision.Reason);
			case InsertAction.CopyOnly:
				return keeper.WritePlain(text) ? InsertOutcome.CopiedOnly with { Reason = decision.Reason }
					: InsertOutcome.Refused("clipboardBusy");
		}

		var restores = InsertPlan.RestoresClipboard(decision.Action, before, env);
		ClipboardKeeper.Ticket? ticket = null;
		if (restores) ticket = keeper.WriteForPaste(text);
		else if (!keeper.WritePlain(text))
		{
			await ModifiersUp();
			Type(text);
			return InsertOutcome.Inserted with { Pasted = text };
		}
		// A shortcut that started this (Alt+Shift+V and the like) may still be held: with it, the
		// paste would be that shortcut again.
		await ModifiersUp();
		if (restores && ticket is null)
		{
			// The clipboard wouldn't take the text: it is typed instead.
			Type(text);
			return InsertOutcome.Inserted with { Pasted = text };
		}
		Keys((VK_CONTROL, false), (VK_V, false), (VK_V, true), (VK_CONTROL, true));
		if (ticket is { Restores: true })
		{
			await Task.Delay(InsertPlan.RestoreDelay(decision.Action, saved.AppId));
			var back = keeper.Restore(ticket);
			AppLog.Write("Insert: clipboard " + back);
		}
		return InsertOutcome.Inserted with { Pasted = text };
	}

	/// An edit whose result is empty: the selection it was made on is deleted, if it is still
	/// where it was.
	public static async Task<InsertOutcome> DeleteSelectionAsync(DictationContext saved)
	{
		var now = await ContextReader.ReadAsync(150);
		var env = InsertPlan.Environment(saved.Facts, now.Facts, now.ProcessId == saved.ProcessId, PasteTargets.Listed(saved.AppId));
		if (saved.Selection.Length == 0 || env.Focus != FocusVerdict.Same || !env.OriginalCaret)
			return InsertOutcome.Refused("editFailed");
		await ModifiersUp();
		Keys((VK_DELETE, false), (VK_DELETE, true));
		return InsertOutcome.Inserted;
	}

	/// Waits, a second at most, until Shift, Ctrl, Alt and Win are let go.
	static async Task ModifiersUp()
	{
		for (var i = 0; i < 50 && new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C }.Any(vk => (GetAsyncKeyState(vk) & 0x8000) != 0); i++)
			await Task.Delay(20);
	}

	/// Types text as Unicode keystrokes, a group at a time; a line break is the Enter key.
	static void Type(string text)
	{
		foreach (var piece in TypingPieces.Of(text))
		{
			if (piece is null) { Keys((VK_RETURN, false), (VK_RETURN, true)); continue; }
			var inputs = piece.SelectMany(c => new[] { Key(0, c, KEYEVENTF_UNICODE), Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP) }).ToArray();
			SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
		}
	}

	/// Sends these keys down or up, in order, as one input.
	internal static void Keys(params (ushort Vk, bool Up)[] keys)
	{
		var inputs = keys.Select(k => Key(k.Vk, '\0', k.Up ? KEYEVENTF_KEYUP : 0)).ToArray();
		SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
	}

	static INPUT Key(ushort vk, char scan, uint flags) =>
		new() { type = 1, ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } };

	[StructLayout(LayoutKind.Sequential)]
	struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

	/// The union's size is set by its largest member, MOUSEINPUT; the padding keeps it.
	[StructLayout(LayoutKind.Explicit)]
	struct INPUT
	{
		[FieldOffset(0)] public uint type;
		[FieldOffset(8)] public KEYBDINPUT ki;
		[FieldOffset(8)] public MOUSEPAD pad;
	}

	[StructLayout(LayoutKind.Sequential)]
	struct MOUSEPAD { public int dx, dy; public uint data, flags, time; public nint extra; }

	[DllImport("user32.dll")]
	static extern short GetAsyncKeyState(int vk);

	[DllImport("user32.dll", SetLastError = true)]
	static extern uint SendInput(uint count, INPUT[] inputs, int size);
}
