/*
 * Collects installed programs from three sources (Start menu shortcut files, executables in the
 * per-user WindowsApps folder, and items of the shell AppsFolder) into one list of AppEntry.
 * EnsureLoaded, directly or through its background variant, runs LoadCore once. LoadCore scans the
 * sources in that order on an STA thread, drops duplicate names keeping the first one seen, and
 * swaps in a sorted list under _gate. Search and Find work on a copied snapshot and wrap entries
 * as SearchResult, whose Activate starts the program and whose Reveal shows its file in Explorer.
 * Until loading finishes, readers see an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvotia.Services;

namespace Jalvotia.Search;

/// <summary>
/// Провайдер приложений — все программы из меню «Пуск» и AppsFolder Windows.
///
/// Источники:
///   • ярлыки `.lnk`, `.url`, `.appref-ms` из меню «Пуск» (пользовательского и общего)
///   • exe-папка WindowsApps — приложения, добавленные через winget/Microsoft Store
///   • виртуальная папка shell:AppsFolder
///
/// Сканирование идёт в отдельном фоновом потоке, чтобы не блокировать UI.
/// </summary>
public sealed class AppsProvider
{
    /// <summary>
    /// Only read or replaced while _gate is held, so Count, Snapshot and LoadCore never see a
    /// half-filled list.
    /// </summary>
    private readonly List<AppEntry> _entries = [];
    private readonly object _gate = new();

    /// <summary>
    /// IsSkipped drops a name from any source if it contains one of these parts, ignoring case, so
    /// "Uninstall Foo" matches "uninstall".
    /// </summary>
    private static readonly string[] SkippedNameParts =
    [
        "uninstall", "удалить", "удаление", "readme", "read me", "справка", "help",
        "release notes", "лицензия", "license", "website", "website", "документация"
    ];

    /// <summary>
    /// _loading blocks a second concurrent run. _loaded is set once the first attempt ends, even if
    /// LoadCore threw, so an instance loads at most once.
    /// </summary>
    private bool _loaded;
    private bool _loading;

    /// <summary>Сколько программ в индексе сейчас.</summary>
    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    /// <summary>Загружает индекс приложений (если ещё не загружен).</summary>
    public void EnsureLoaded()
    {
        lock (_gate)
        {
            // A caller arriving during loading returns at once and sees whatever the list holds
            // then, possibly nothing.
            if (_loaded || _loading) return;
            _loading = true;
        }

        // LoadCore runs outside the lock so Count and Snapshot stay usable during the scan.
        try { LoadCore(); }
        finally { lock (_gate) { _loading = false; _loaded = true; } }
    }

    /// <summary>Загружает индекс в фоновом потоке — UI не блокируется.</summary>
    public void EnsureLoadedInBackground()
    {
        if (_loaded || _loading) return;
        // The flags are read here without the lock. EnsureLoaded checks them again under the lock,
        // so a race only starts an extra thread that returns immediately.
        new Thread(EnsureLoaded) { IsBackground = true, Name = "Spot app index" }.Start();
    }

    /// <summary>Незаписываемый снимок всех зарегистрированных программ.</summary>
    public IReadOnlyList<AppEntry> Snapshot()
    {
        // Returns a copy so callers can enumerate it while LoadCore replaces the list.
        lock (_gate) return _entries.ToArray();
    }

    /// <summary>Поиск по названию (использует [Fuzzy]).</summary>
    public IEnumerable<SearchResult> Search(string query, int limit)
    {
        // Entries with a score of zero or less are excluded. Higher score comes first, and ties go
        // to the shorter name. Example: "Code" and "Visual Studio Code" both scoring 50 yield
        // "Code" first, and each is emitted with 80.
        return Snapshot().Select(entry => (entry, score: Fuzzy.MatchTitle(entry.Name, query)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score).ThenBy(x => x.entry.Name.Length).Take(limit)
            .Select(x => CreateResult(x.entry, x.score + 30)).ToList();
    }

    /// <summary>
    /// Exact name match ignoring case, returned with a fixed score of 900. Returns null when no
    /// entry matches.
    /// </summary>
    public SearchResult? Find(string name)
    {
        var entry = Snapshot().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return entry is null ? null : CreateResult(entry, 900);
    }

    /// <summary>
    /// With an IconPath the icon is loaded from it. Without one, the vector Glyph is used instead.
    /// Keys stay distinct because LoadCore keeps only one entry per name ignoring case.
    /// </summary>
    private static SearchResult CreateResult(AppEntry entry, int score) => new()
    {
        Title = entry.Name,
        Subtitle = "Приложение",
        Category = "Приложение",
        Icon = entry.IconPath is null ? null : IconLoader.Get(entry.IconPath),
        Glyph = entry.IconPath is null
            ? "M4,4H8V8H4V4M10,4H14V8H10V4M16,4H20V8H16V4M4,10H8V14H4V10M10,10H14V14H10V10M16,10H20V14H16V10M4,16H8V20H4V16M10,16H14V20H10V16M16,16H20V20H16V16Z"
            : null,
        Score = score,
        Key = "app:" + entry.Name,
        Kind = "app",
        TargetPath = entry.LaunchTarget,
        IconPath = entry.IconPath,
        Activate = () => Launch(entry),
        Reveal = entry.RevealPath is null ? null : () => Shell.Reveal(entry.RevealPath)
    };

    private static void Launch(AppEntry entry)
    {
        // AppsFolder items are passed quoted to explorer.exe, as explorer.exe
        // "shell:AppsFolder\<path>". Every other target goes to Shell.Launch unchanged.
        if (entry.IsShellTarget) Shell.Run("explorer.exe", "\"" + entry.LaunchTarget + "\"");
        else Shell.Launch(entry.LaunchTarget);
    }

    // ---------------- Загрузка индекса ----------------

    private void LoadCore()
    {
        // Only the scan thread touches collected until Join returns, so it needs no lock.
        var collected = new List<AppEntry>();
        var scan = new Thread(() =>
        {
            LoadStartMenu(collected);
            LoadWindowsApps(collected);
            LoadAppsFolder(collected);
        })
        { IsBackground = true, Name = "Spot app scan" };
        if (OperatingSystem.IsWindows()) scan.SetApartmentState(ApartmentState.STA); // ← WScript.Shell требует STA
        scan.Start();
        // Blocks the caller until all three sources are scanned.
        scan.Join();

        // Убираем дубли по названию, сохраняем первую запись
        var unique = new Dictionary<string, AppEntry>(StringComparer.OrdinalIgnoreCase);
        // Source order sets priority: a Start menu entry wins over a WindowsApps exe or AppsFolder
        // item with the same name. Blank names are ignored.
        foreach (var entry in collected)
            if (!string.IsNullOrWhiteSpace(entry.Name))
                unique.TryAdd(entry.Name.Trim(), entry);

        lock (_gate)
        {
            _entries.Clear();
            // Sorting by current culture ignoring case gives Snapshot alphabetical order.
            _entries.AddRange(unique.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase));
        }
    }

    private static void LoadStartMenu(List<AppEntry> target)
    {
        string[] roots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), // per-user Start Menu
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) // machine Start Menu
        ];

        // Inaccessible folders are skipped instead of throwing, and nesting is limited to three
        // levels below each root.
        var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, MaxRecursionDepth = 3 };

        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;

            string[] files;
            // The listing is materialized inside the try, so an enumeration error skips only that
            // root.
            try { files = Directory.EnumerateFiles(root, "*", opts).ToArray(); } catch { continue; }

            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".lnk" && ext != ".url" && ext != ".appref-ms") continue;

                var name = Path.GetFileNameWithoutExtension(file).Trim();
                if (name.Length == 0 || IsSkipped(name)) continue;

                var isUrl = ext is ".url";
                // A .url file yields its URL= line, while .lnk and .appref-ms files go through
                // WScript.Shell. If neither gives a target, the shortcut file itself is launched.
                var launch = isUrl ? ReadUrl(file) : ResolveShortcutTarget(file);
                launch ??= file;
                // .url entries get no icon. Other shortcuts use their IconLocation, else the
                // launch target when it is an existing file.
                var icon = isUrl ? null : ResolveShortcutIcon(file) ?? (File.Exists(launch) ? launch : null);

                // The reveal path is the shortcut file, so Reveal opens its folder, not the
                // target's.
                target.Add(new AppEntry(name, launch, icon, File.Exists(file) ? file : null, false));
            }
        }
    }

    private static bool IsSkipped(string name)
    {
        foreach (var part in SkippedNameParts)
            if (name.Contains(part, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>UWP / Store приложения — exe'ы в WindowsApps/.</summary>
    private static void LoadWindowsApps(List<AppEntry> target)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps");

        if (!Directory.Exists(dir)) return;

        try
        {
            // Only top-level .exe files are listed. An error partway through keeps the entries
            // already added.
            foreach (var exe in Directory.EnumerateFiles(dir, "*.exe"))
            {
                var name = Path.GetFileNameWithoutExtension(exe).Trim();
                if (name.Length > 0 && !IsSkipped(name))
                    target.Add(new AppEntry(name, exe, exe, exe, false));
            }
        }
        catch { /* нет доступа — пропускаем */ }
    }

    /// <summary>Virtual shell AppsFolder — приложения вне классических путей.</summary>
    private static void LoadAppsFolder(List<AppEntry> target)
    {
        try
        {
            var type = Type.GetTypeFromProgID("Shell.Application");
            if (type is null) return;
            dynamic? shell = Activator.CreateInstance(type);
            if (shell is null) return;

            dynamic? folder = shell.NameSpace("shell:AppsFolder");
            if (folder is null) return;

            // Items are read through late-bound COM. Each item has its own try, so one bad item
            // does not end the scan.
            var items = folder.Items();
            var count = (int)items.Count;
            for (var i = 0; i < count; i++)
            {
                try
                {
                    var item = items.Item(i);
                    var name = ((item.Name as string) ?? string.Empty).Trim();
                    var path = ((item.Path as string) ?? string.Empty).Trim();

                    if (name.Length == 0 || path.Length == 0 || IsSkipped(name))
                        continue;

                    if (path.Contains('{') || path.Contains('}')) continue; // internal CLSIDs

                    // AppsFolder items cannot be reliably started by path; use shell: target.
                    target.Add(new AppEntry(name, "shell:AppsFolder\\" + path, null, null, true));
                }
                catch { /* skip item */ }
            }
        }
        catch { /* COM unavailable — non-fatal */ }
    }

    // Читает адрес из строки URL= файла .url
    private static string? ReadUrl(string file)
    {
        try
        {
            // The first URL= line wins and is trimmed, so "URL= x " gives "x". Null on a read
            // error or when no such line exists.
            foreach (var line in File.ReadLines(file))
                if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    return line[4..].Trim();
        }
        catch { }
        return null;
    }

    private static string? ResolveShortcutTarget(string lnk)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return null;
            // A fresh COM object is made on each call, and ResolveShortcutIcon does the same, so
            // each shortcut is opened twice.
            dynamic? shell = Activator.CreateInstance(type);
            if (shell is null) return null;
            dynamic? shortcut = shell.CreateShortcut(lnk);
            var target = shortcut?.TargetPath as string;
            // A blank TargetPath gives null, which makes LoadStartMenu fall back to the shortcut
            // file.
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch { return null; /* повреждённый ярлык, COM недоступен */ }
    }

    // Разрешает IconLocation; отрезает индекс через запятую, оставляя путь к .exe
    private static string? ResolveShortcutIcon(string lnk)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return null;
            dynamic? shell = Activator.CreateInstance(type);
            if (shell is null) return null;
            dynamic? shortcut = shell.CreateShortcut(lnk);
            var path = shortcut?.IconLocation as string;
            if (string.IsNullOrWhiteSpace(path)) return null;

            // The icon index after the last comma is cut off, so "C:\App\app.exe,0" becomes
            // "C:\App\app.exe". A comma at position 0 is left in place. The path is returned only
            // if the file exists.
            var comma = path.LastIndexOf(',');
            if (comma > 0) path = path[..comma];

            return File.Exists(path) ? path : null;
        }
        catch { return null; }
    }
}
