/*
 * Starts programs and opens files, folders and addresses the way the desktop would. Windows hands
 * targets to the shell and shows files selected in Explorer; other systems go through xdg-open,
 * which opens the containing folder when a file is to be revealed. Failures are ignored: a
 * launcher has no one to report them to.
 */
using System.Diagnostics;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Jalvotia.Search;

public static class Shell
{
    public static void Launch(string target)
    {
        if (OperatingSystem.IsWindows()) Start(new ProcessStartInfo(target) { UseShellExecute = true });
        else Start(new ProcessStartInfo("xdg-open") { ArgumentList = { target } });
    }

    public static void OpenFolder(string path)
    {
        if (OperatingSystem.IsWindows()) Run("explorer.exe", "\"" + path + "\"");
        else Launch(path);
    }

    public static void Reveal(string path)
    {
        if (OperatingSystem.IsWindows()) Run("explorer.exe", "/select,\"" + path + "\"");
        else if (Path.GetDirectoryName(path) is { Length: > 0 } folder) Launch(folder);
    }

    public static void Run(string exe, string args) => Start(new ProcessStartInfo(exe, args));

    static void Start(ProcessStartInfo info)
    {
        try
        {
            Process.Start(info)?.Dispose();
        }
        catch
        {
        }
    }
}

/// <summary>
/// Loads result icons from image files, once per path; other files give no icon, and the result
/// shows its glyph instead.
/// </summary>
public static class IconLoader
{
    static readonly string[] ImageExtensions = [".png", ".ico", ".jpg", ".jpeg", ".bmp"];
    static readonly Dictionary<string, IImage?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static IImage? Get(string path)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(path, out var icon)) return icon;
            try
            {
                using var stream = ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && File.Exists(path)
                    ? File.OpenRead(path)
                    : null;
                icon = stream is null ? null : Bitmap.DecodeToWidth(stream, 64);
            }
            catch
            {
                icon = null;
            }
            return Cache[path] = icon;
        }
    }
}
