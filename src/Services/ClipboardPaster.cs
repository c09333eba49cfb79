/*
 * Puts a clipboard entry where the user wants it. RememberForeground notes the window that had the
 * focus before a palette opened; Paste copies the text and, on Windows, brings that window back
 * and sends Ctrl+V to it. Where no window can be driven, the text is only copied and the user
 * pastes it.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Jalvotia.Services;

public static class ClipboardPaster
{
    const byte VkControl = 0x11;
    const byte VkV = 0x56;
    const uint KeyUp = 0x0002;

    /// <summary>The window that had the focus when RememberForeground last ran, or 0.</summary>
    public static nint Remembered { get; private set; }

    public static void RememberForeground()
    {
        if (!OperatingSystem.IsWindows()) return;
        var window = GetForegroundWindow();
        // One of our own windows is no paste target.
        if (!IsOurWindow(window)) Remembered = window;
    }

    public static bool IsForegroundOurProcess()
    {
        if (OperatingSystem.IsWindows()) return IsOurWindow(GetForegroundWindow());
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.Windows.Any(x => x.IsActive);
    }

    public static void CopyOnly(string text) => App.CopyText(text);

    public static void Paste(string text, nint target)
    {
        App.CopyText(text);
        if (!OperatingSystem.IsWindows() || target == 0) return;

        // Runs after the copy posted above, and gives the clipboard a moment before the keys go.
        Dispatcher.UIThread.Post(async () =>
        {
            await Task.Delay(80);
            SetForegroundWindow(target);
            await Task.Delay(40);
            keybd_event(VkControl, 0, 0, 0);
            keybd_event(VkV, 0, 0, 0);
            keybd_event(VkV, 0, KeyUp, 0);
            keybd_event(VkControl, 0, KeyUp, 0);
        }, DispatcherPriority.Background);
    }

    static bool IsOurWindow(nint window)
    {
        if (window == 0) return false;
        GetWindowThreadProcessId(window, out var process);
        return process == Environment.ProcessId;
    }

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, out int process);

    [DllImport("user32.dll")]
    static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);
}
