using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Selnerex.Dictation;

// The system-wide shortcuts: three fixed ones and the user's
// instructions, all rung through one hidden window.
public sealed class HotKeys : IDisposable
{
    /// <summary>
    /// Fixed ids stay below FirstInstruction, so an id under 100 is one of these three and any id
    /// from 100 up is an instruction.
    /// </summary>
    public const int PasteLast = 1, CopyLast = 2, ReplaceAsSaid = 3;
    public const int FirstInstruction = 100;

    const uint Alt = 0x1, Ctrl = 0x2, Shift = 0x4, Win = 0x8;
    // One press, not a burst on a held key.
    const uint NoRepeat = 0x4000;

    HwndSource? window;
    readonly List<int> instructionIds = [];

    // What could not be taken — somebody else holds it.
    public List<Model.InstructionShortcut> Failed { get; } = [];

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint hwnd, int id);

    public event Action<int>? Pressed;

    public void Start()
    {
        // A message-only window the system rings when one of our
        // combinations is struck.
        var parameters = new HwndSourceParameters("Selnerex hot keys")
        {
            Width = 0, Height = 0, WindowStyle = 0,
            ParentWindow = -3, //HWND_MESSAGE — no window anyone can see.
        };
        window = new HwndSource(parameters);
        window.AddHook(Hook);

        // PasteLast and ReplaceAsSaid use the same key; ReplaceAsSaid adds Ctrl.
        Register(PasteLast, Alt | Shift, 0x56, "pasteLast");
        Register(CopyLast, Alt | Shift, 0x43, "copyLast");
        Register(ReplaceAsSaid, Ctrl | Alt | Shift, 0x56, "replaceAsSaid");
    }

    bool Register(int id, uint modifiers, uint vk, string name)
    {
        if (window is null) return false;
        // NoRepeat is added to every registration, so callers pass only the modifier bits.
        var ok = RegisterHotKey(window.Handle, id, modifiers | NoRepeat, vk);
        if (!ok) AppLog.Write($"Shortcuts: {name} not registered ({Marshal.GetLastWin32Error()})");
        return ok;
    }

    // A user's instructions, in the order they are listed.
    public List<Model.InstructionShortcut> SetInstructions(List<Model.SavedInstruction> list)
    {
        // Failed is the same list on every call, so a list returned earlier is emptied here.
        Failed.Clear();
        if (window is null) return Failed;
        // Ids follow list position, so the whole previous set is released before the new list is
        // registered.
        foreach (var id in instructionIds) UnregisterHotKey(window.Handle, id);
        instructionIds.Clear();

        for (var i = 0; i < list.Count; i++)
        {
            var key = list[i].Key;
            // An entry with no key, or with a code VirtualKey cannot map, is skipped and lands in
            // neither instructionIds nor Failed.
            if (key is null || VirtualKey(key.Code) is not { } vk) continue;
            var modifiers = (key.Control ? Ctrl : 0) | (key.Option ? Alt : 0)
                            | (key.Shift ? Shift : 0) | (key.Command ? Win : 0);
            // The instruction at index 2 gets id 102, and Pressed reports 102 for it.
            var id = FirstInstruction + i;
            if (Register(id, modifiers, vk, "instruction")) instructionIds.Add(id);
            else Failed.Add(key);
        }
        return Failed;
    }

    // The character the key prints, not its position — "," wherever
    // it is, the number row's "3" rather than the keypad's, and the
    // F-keys by number. Punctuation is the US map, here as
    // everywhere else a shortcut is read.
    public static uint? VirtualKey(string code)
    {
        // KeyA gives 0x41 and Digit3 gives 0x33: the character's own code serves as the virtual
        // key.
        if (code.StartsWith("Key") && code.Length == 4) return (uint)code[3];
        if (code.StartsWith("Digit") && code.Length == 6) return (uint)code[5];
        // F1 maps to 0x70 and F24 to 0x87. A bare "F" fails the parse and falls through to the
        // table, which returns null.
        if (code.StartsWith('F')
            && int.TryParse(code[1..], out var f) && f is >= 1 and <= 24) return (uint)(0x6F + f);

        return code switch
        {
            "Minus" => 0xBD, "Equal" => 0xBB, "BracketLeft" => 0xDB, "BracketRight" => 0xDD,
            "Backslash" => 0xDC, "Semicolon" => 0xBA, "Quote" => 0xDE, "Comma" => 0xBC,
            "Period" => 0xBE, "Slash" => 0xBF, "Backquote" => 0xC0, _ => null,
        };
    }

    nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WmHotKey = 0x312;
        if (msg == WmHotKey)
        {
            handled = true;
            // wParam carries the id that was passed to RegisterHotKey.
            Pressed?.Invoke(wParam.ToInt32());
        }
        return 0;
    }

    // Nothing registered survives the window.
    public void Dispose()
    {
        if (window is null) return;
        // Released while the handle is still valid, before the window goes. The fixed three are
        // released whether or not they registered.
        foreach (var id in new[] { PasteLast, CopyLast, ReplaceAsSaid }.Concat(instructionIds))
            UnregisterHotKey(window.Handle, id);
        window.Dispose();
        // With window cleared, a second Dispose does nothing, and later registrations return
        // false.
        window = null;
    }
}
