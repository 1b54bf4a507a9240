/*
 * Watches the keyboard through a low-level hook and the foreground window through a WinEvent hook,
 * both installed on one thread that runs its own message loop. Each key press becomes a Gesture
 * with the Fener modifier (Insert, Caps Lock or both by the settings); HandleGesture gives it to
 * the capture dialog, speaks it in keyboard-help mode, or runs the command bound to it, and in
 * those cases the key is swallowed. Any other key passes to Windows and to the accessibility
 * service. A Ctrl press on its own silences speech.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Fener.Access;
using Fener.Input;
using Fener.Speech;

namespace Fener.Core;

public sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_QUIT = 0x12;
    private const int LLKHF_INJECTED = 0x10, EVENT_SYSTEM_FOREGROUND = 0x3, WINEVENT_SKIPOWNPROCESS = 0x2;
    private const int VK_INSERT = 0x2D, VK_CAPITAL = 0x14, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

    private readonly FenerSettings _settings;
    private readonly CommandRegistry _commands;
    private readonly SpeechManager _speech;
    private readonly AccessibilityService _access;
    // Delegates are kept in fields so the collector does not free them while Windows holds them.
    private readonly HookProc _keyProc;
    private readonly WinEventProc _winEventProc;
    private Thread? _thread;
    private uint _threadId;
    private bool _fenerDown;
    /// <summary>Keys whose press was swallowed; their release is swallowed too.</summary>
    private readonly HashSet<int> _swallowed = [];

    /// <summary>Set by the shortcut dialog: while set, every gesture goes to it instead of a command.</summary>
    public Action<Gesture>? CaptureHandler { get; set; }

    /// <summary>Klavye yardımı: tuşlar çalıştırılmaz, ne yaptıkları söylenir.</summary>
    public bool HelpMode { get; set; }

    public KeyboardHook(FenerSettings settings, CommandRegistry commands, SpeechManager speech, AccessibilityService access)
    {
        _settings = settings;
        _commands = commands;
        _speech = speech;
        _access = access;
        _keyProc = KeyProc;
        _winEventProc = (_, _, hwnd, _, _, _, _) => _access.NotifyForeground(hwnd);
    }

    public void Start()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Fener.Hooks" };
        _thread.Start();
    }

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        var kb = SetWindowsHookEx(WH_KEYBOARD_LL, _keyProc, GetModuleHandle(null), 0);
        if (kb == 0) Log.Error("Klavye kancası kurulamadı", new Win32Exception());
        var fg = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _winEventProc, 0, 0, WINEVENT_SKIPOWNPROCESS);
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        if (kb != 0) UnhookWindowsHookEx(kb);
        if (fg != 0) UnhookWinEvent(fg);
    }

    /// <summary>
    /// Capture, then help mode, then the command table. Returns true when the key is used here and
    /// must not reach the application.
    /// </summary>
    public bool HandleGesture(Gesture g)
    {
        if (CaptureHandler is { } capture)
        {
            capture(g);
            return true;
        }
        _commands.TryFind(g, out var cmd);
        // Keyboard help still runs its own command, so the same gesture leaves the mode.
        if (HelpMode && cmd?.Id != "keyboard_help")
        {
            _speech.Speak(cmd != null ? $"{g.Spoken()}: {cmd.Title}" : g.Spoken());
            return true;
        }
        if (cmd == null) return false;
        try { cmd.Execute(); }
        catch (Exception ex) { Log.Error("Komut başarısız: " + cmd.Id, ex); }
        return true;
    }

    private bool IsFenerKey(int vk) => _settings.FenerKey switch
    {
        FenerKeyMode.Insert => vk == VK_INSERT,
        FenerKeyMode.CapsLock => vk == VK_CAPITAL,
        _ => vk is VK_INSERT or VK_CAPITAL
    };

    private nint KeyProc(int code, nint wParam, ref KBDLLHOOKSTRUCT k)
    {
        if (code < 0 || (k.flags & LLKHF_INJECTED) != 0) return CallNextHookEx(0, code, wParam, ref k);
        bool down = wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
        int vk = (int)k.vkCode;
        bool swallow;
        try { swallow = down ? OnKeyDown(vk, (int)k.scanCode) : OnKeyUp(vk); }
        catch (Exception ex) { Log.Error("Klavye kancası hatası", ex); swallow = false; }
        return swallow ? 1 : CallNextHookEx(0, code, wParam, ref k);
    }

    private bool OnKeyDown(int vk, int scanCode)
    {
        if (IsFenerKey(vk))
        {
            _fenerDown = true;
            return true;
        }
        if (KeyNames.IsModifierVk(vk))
        {
            if (vk is VK_CONTROL or 0xA2 or 0xA3 && !IsDown(VK_SHIFT) && !IsDown(VK_MENU)) _speech.Cancel();
            return false;
        }
        var mods = (_fenerDown ? Mods.Fener : Mods.None) | (IsDown(VK_CONTROL) ? Mods.Ctrl : Mods.None)
                 | (IsDown(VK_SHIFT) ? Mods.Shift : Mods.None) | (IsDown(VK_MENU) ? Mods.Alt : Mods.None);
        if (KeyNames.FromVk(vk) is not { } name) return false;
        if (HandleGesture(new Gesture(mods, name)))
        {
            _swallowed.Add(vk);
            return true;
        }
        char? ch = (mods & (Mods.Ctrl | Mods.Alt | Mods.Fener)) == 0 ? TypedChar(vk, scanCode) : null;
        _access.OnKeyPassed(new KeyEvent(name, mods, ch));
        return false;
    }

    private bool OnKeyUp(int vk)
    {
        if (IsFenerKey(vk))
        {
            _fenerDown = false;
            return true;
        }
        return _swallowed.Remove(vk);
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>The character the key types in the foreground window's layout, without touching dead-key state.</summary>
    private static char? TypedChar(int vk, int scanCode)
    {
        var state = new byte[256];
        if (IsDown(VK_SHIFT)) state[VK_SHIFT] = 0x80;
        if ((GetKeyState(VK_CAPITAL) & 1) != 0) state[VK_CAPITAL] = 1;
        var layout = GetKeyboardLayout(GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _));
        var buf = new char[4];
        int n = ToUnicodeEx((uint)vk, (uint)scanCode, state, buf, buf.Length, 0x4, layout);
        return n == 1 && !char.IsControl(buf[0]) ? buf[0] : null;
    }

    public void Dispose()
    {
        if (_thread == null) return;
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        _thread.Join(1000);
        _thread = null;
    }

    // ---------------------------------------------------------------------
    // user32
    // ---------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    private delegate nint HookProc(int code, nint wParam, ref KBDLLHOOKSTRUCT k);
    private delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc fn, nint hMod, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, ref KBDLLHOOKSTRUCT k);
    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint hmod, WinEventProc fn, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);
    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint threadId);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")]
    private static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, char[] buf, int size, uint flags, nint layout);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
