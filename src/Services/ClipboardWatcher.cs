/*
 * Notices text copied in any program. A UI-thread timer checks the clipboard twice a second: on
 * Windows it reads the text only when the clipboard sequence number has moved; elsewhere it reads
 * the Avalonia clipboard of the app's first window and compares it with the last text seen. The
 * first reading is only remembered, so text copied before the start is not reported.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace Jalvotia.Services;

public sealed class ClipboardWatcher : IDisposable
{
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    uint _sequence;
    bool _primed;
    bool _reading;

    public event Action<string>? TextCopied;

    public ClipboardWatcher() => _timer.Tick += (_, _) => Poll();

    public void Start() => _timer.Start();

    public void Dispose() => _timer.Stop();

    async void Poll()
    {
        if (_reading) return;
        _reading = true;
        try
        {
            string? text;
            if (OperatingSystem.IsWindows())
            {
                var sequence = ClipboardNative.GetClipboardSequenceNumber();
                if (_primed && sequence == _sequence) return;
                _sequence = sequence;
                text = ClipboardNative.TryReadText(out var read) ? read : null;
            }
            else
            {
                var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault();
                if (window?.Clipboard is not { } clipboard) return;
                text = await clipboard.TryGetTextAsync();
                if (_primed && text == ClipboardNative.LastText) return;
                ClipboardNative.LastText = text;
            }

            var first = !_primed;
            _primed = true;
            if (!first && !string.IsNullOrEmpty(text)) TextCopied?.Invoke(text);
        }
        catch
        {
        }
        finally
        {
            _reading = false;
        }
    }
}

/// <summary>
/// Reads the clipboard text at once. Windows asks the clipboard itself; elsewhere the clipboard can
/// only be read asynchronously, so the text the watcher saw last stands for it.
/// </summary>
public static class ClipboardNative
{
    const uint CfUnicodeText = 13;

    internal static string? LastText { get; set; }

    public static bool TryReadText(out string text)
    {
        text = "";
        if (!OperatingSystem.IsWindows())
        {
            text = LastText ?? "";
            return LastText is not null;
        }

        try
        {
            if (!OpenClipboard(0)) return false;
            try
            {
                var handle = GetClipboardData(CfUnicodeText);
                if (handle == 0) return false;
                var pointer = GlobalLock(handle);
                if (pointer == 0) return false;
                try
                {
                    text = Marshal.PtrToStringUni(pointer) ?? "";
                    return true;
                }
                finally
                {
                    GlobalUnlock(handle);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }
        catch
        {
            return false;
        }
    }

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    static extern nint GetClipboardData(uint format);

    [DllImport("kernel32.dll")]
    static extern nint GlobalLock(nint handle);

    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(nint handle);
}
