/*
 * Global hotkeys for the search palette and the clipboard history. On Windows a background thread
 * owns the registrations (RegisterHotKey with no window ties them to the calling thread) and runs
 * a message loop that turns WM_HOTKEY into the Pressed and ClipboardPressed events; other threads
 * hand their register calls to it. Other systems have no such call, so registering fails there and
 * LastError says why.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Jalvotia.Services;

public sealed class HotkeyService : IDisposable
{
    public static HotkeyService Instance { get; } = new();

    const int MainId = 1;
    const int ClipboardId = 2;
    const uint WmHotkey = 0x0312;
    const uint WmApp = 0x8000;
    const uint WmQuit = 0x0012;
    const uint ModNoRepeat = 0x4000;

    readonly ConcurrentQueue<Action> _calls = new();
    readonly ManualResetEventSlim _ready = new();
    uint _threadId;

    /// <summary>Raised on the hotkey thread.</summary>
    public event Action? Pressed;
    public event Action? ClipboardPressed;

    public bool IsRegistered { get; private set; }
    public bool IsClipboardRegistered { get; private set; }
    public string? LastError { get; private set; }
    public string? ClipboardLastError { get; private set; }

    public bool TryRegister(string hotkey)
    {
        IsRegistered = Register(MainId, hotkey, out var error);
        LastError = error;
        return IsRegistered;
    }

    public bool TryRegisterClipboard(string hotkey)
    {
        IsClipboardRegistered = Register(ClipboardId, hotkey, out var error);
        ClipboardLastError = error;
        return IsClipboardRegistered;
    }

    bool Register(int id, string hotkey, out string? error)
    {
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            error = "Глобальные горячие клавиши работают только в Windows.";
            return false;
        }
        if (!TryParse(hotkey, out var modifiers, out var key))
        {
            error = "Неизвестная комбинация: " + hotkey;
            return false;
        }

        bool ok = false;
        int code = 0;
        RunOnHotkeyThread(() =>
        {
            UnregisterHotKey(0, id);
            ok = RegisterHotKey(0, id, modifiers | ModNoRepeat, key);
            code = ok ? 0 : Marshal.GetLastWin32Error();
        });
        if (!ok)
            error = code == 1409
                ? "Комбинация " + hotkey + " уже занята другой программой."
                : "Не удалось зарегистрировать " + hotkey + ".";
        return ok;
    }

    /// <summary>Parses "Ctrl+Shift+V"-style text into Win32 modifier flags and a virtual key.</summary>
    public static bool TryParse(string hotkey, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;
        foreach (var part in hotkey.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToUpperInvariant())
            {
                case "ALT": modifiers |= 0x1; break;
                case "CTRL": modifiers |= 0x2; break;
                case "SHIFT": modifiers |= 0x4; break;
                case "WIN": modifiers |= 0x8; break;
                case "SPACE": key = 0x20; break;
                case var name when name.Length == 1 && char.IsAsciiLetterOrDigit(name[0]): key = name[0]; break;
                case var name when name.Length > 1 && name[0] == 'F' && int.TryParse(name[1..], out var n) && n is >= 1 and <= 24:
                    key = (uint)(0x6F + n);
                    break;
                default: return false;
            }
        }
        return key != 0;
    }

    void RunOnHotkeyThread(Action call)
    {
        if (_threadId == 0)
        {
            new Thread(MessageLoop) { IsBackground = true, Name = "Spot hotkeys" }.Start();
            _ready.Wait();
        }
        using var done = new ManualResetEventSlim();
        _calls.Enqueue(() => { call(); done.Set(); });
        PostThreadMessage(_threadId, WmApp, 0, 0);
        done.Wait();
    }

    void MessageLoop()
    {
        // PeekMessage creates this thread's message queue before other threads post to it.
        PeekMessage(out _, 0, 0, 0, 0);
        _threadId = GetCurrentThreadId();
        _ready.Set();
        while (GetMessage(out var message, 0, 0, 0) > 0)
        {
            if (message.Message == WmHotkey)
            {
                if (message.WParam == MainId) Pressed?.Invoke();
                else if (message.WParam == ClipboardId) ClipboardPressed?.Invoke();
            }
            else if (message.Message == WmApp)
            {
                while (_calls.TryDequeue(out var call)) call();
            }
        }
    }

    public void Dispose()
    {
        if (_threadId == 0) return;
        RunOnHotkeyThread(() =>
        {
            UnregisterHotKey(0, MainId);
            UnregisterHotKey(0, ClipboardId);
        });
        PostThreadMessage(_threadId, WmQuit, 0, 0);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Msg
    {
        public nint Window;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    static extern int GetMessage(out Msg message, nint window, uint min, uint max);

    [DllImport("user32.dll")]
    static extern bool PeekMessage(out Msg message, nint window, uint min, uint max, uint remove);

    [DllImport("user32.dll")]
    static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();
}
