using System.Runtime.InteropServices;
using Hexa.Core;

namespace Hexa.Engine;

/// <summary>
/// Forwards desktop mouse and keyboard input to the in-game overlay while it is shown, through
/// low-level hooks on the UI thread. Forwarded events are not passed on to the game.
/// </summary>
sealed class DesktopOverlayInput : IDisposable
{
    delegate nint HookProc(int code, nint message, nint data);
    [StructLayout(LayoutKind.Sequential)] struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct MouseHook { public Point Point; public uint MouseData, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] struct KeyboardHook { public uint VirtualKey, ScanCode, Flags, Time; public nint Extra; }

    [DllImport("user32", SetLastError = true)] static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32")] static extern nint GetForegroundWindow();
    [DllImport("user32")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32")] static extern bool ScreenToClient(nint hwnd, ref Point point);
    [DllImport("user32")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32")] static extern short GetKeyState(int key);
    [DllImport("user32")] static extern int ToUnicode(uint key, uint scan, byte[] state, char[] buffer, int size, uint flags);
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);

    readonly NativeOverlaySession overlay;
    readonly int processId;
    // The delegates are kept in fields so the collector cannot free them while hooked.
    readonly HookProc mouseProc, keyboardProc;
    readonly nint mouseHook, keyboardHook;

    public DesktopOverlayInput(NativeOverlaySession overlay, int processId)
    {
        this.overlay = overlay; this.processId = processId;
        mouseProc = Mouse; keyboardProc = Keyboard;
        // WH_MOUSE_LL = 14, WH_KEYBOARD_LL = 13.
        mouseHook = SetWindowsHookEx(14, mouseProc, GetModuleHandle(null), 0);
        keyboardHook = SetWindowsHookEx(13, keyboardProc, GetModuleHandle(null), 0);
        if (mouseHook == 0 || keyboardHook == 0)
        {
            Dispose();
            throw new System.ComponentModel.Win32Exception("No se pudo capturar la entrada para el overlay.");
        }
    }

    /// <summary>The game window, while the overlay is shown and the game owns the foreground.</summary>
    nint Target()
    {
        if (!overlay.Visible) return 0;
        var window = GetForegroundWindow();
        GetWindowThreadProcessId(window, out var owner);
        return owner == processId ? window : 0;
    }

    /// <summary>Alt 1, Ctrl 2, Meta 4, Shift 8.</summary>
    static int Modifiers() =>
        (GetAsyncKeyState(0x12) < 0 ? 1 : 0) | (GetAsyncKeyState(0x11) < 0 ? 2 : 0) |
        (GetAsyncKeyState(0x5B) < 0 || GetAsyncKeyState(0x5C) < 0 ? 4 : 0) | (GetAsyncKeyState(0x10) < 0 ? 8 : 0);

    nint Mouse(int code, nint message, nint data)
    {
        var window = code >= 0 ? Target() : 0;
        if (window == 0) return CallNextHookEx(mouseHook, code, message, data);
        var info = Marshal.PtrToStructure<MouseHook>(data);
        var point = info.Point;
        ScreenToClient(window, ref point);
        var modifiers = Modifiers();
        // Buttons: data 0 left, 1 middle, 2 right. Wheel: data = delta, extra non-zero when
        // horizontal.
        (int Type, int Data, int Extra)? input = (int)message switch
        {
            0x0200 => (1, 0, 0),
            0x0201 => (2, 0, 0), 0x0202 => (3, 0, 0),
            0x0207 => (2, 1, 0), 0x0208 => (3, 1, 0),
            0x0204 => (2, 2, 0), 0x0205 => (3, 2, 0),
            0x020A => (4, (short)(info.MouseData >> 16), 0),
            0x020E => (4, (short)(info.MouseData >> 16), 1),
            _ => null
        };
        if (input is not { } item) return CallNextHookEx(mouseHook, code, message, data);
        overlay.QueueInput(item.Type, point.X, point.Y, item.Data, modifiers, item.Extra);
        return 1;
    }

    nint Keyboard(int code, nint message, nint data)
    {
        var window = code >= 0 ? Target() : 0;
        if (window == 0) return CallNextHookEx(keyboardHook, code, message, data);
        var info = Marshal.PtrToStructure<KeyboardHook>(data);
        var modifiers = Modifiers();
        // Alt+W goes on to the registered hotkey, so the overlay can still be closed with it.
        if (info.VirtualKey == 0x57 && (modifiers & 1) != 0) return CallNextHookEx(keyboardHook, code, message, data);
        // WM_KEYDOWN and WM_SYSKEYDOWN.
        var down = (int)message is 0x0100 or 0x0104;
        overlay.QueueInput(down ? 5 : 6, 0, 0, (int)info.VirtualKey, modifiers);
        if (down)
        {
            var state = new byte[256];
            foreach (var key in new[] { 0x10, 0x11, 0x12 }) if (GetAsyncKeyState(key) < 0) state[key] = 0x80;
            if ((GetKeyState(0x14) & 1) != 0) state[0x14] = 1;
            var buffer = new char[4];
            // Flag 4 leaves the keyboard state (dead keys) untouched for the game.
            var count = ToUnicode(info.VirtualKey, info.ScanCode, state, buffer, buffer.Length, 4);
            for (var i = 0; i < count; i++) overlay.QueueInput(7, 0, 0, buffer[i], modifiers);
        }
        return 1;
    }

    public void Dispose()
    {
        if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
        if (keyboardHook != 0) UnhookWindowsHookEx(keyboardHook);
    }
}
