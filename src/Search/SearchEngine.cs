/*
 * Answers the palette's queries. An empty query offers only the latest copied text. Otherwise every
 * source that the search settings allow adds its results: calculator, apps, indexed files,
 * clipboard history, notes, reminders, the launcher's own commands, system commands, Windows
 * settings pages and open windows. Each score gets the usage boost, the best MaxResults are kept,
 * and a web search with the chosen engine comes last.
 */
using System.Runtime.InteropServices;
using System.Text;
using Jalvotia.Services;

namespace Jalvotia.Search;

public sealed class SearchEngine
{
    /// <summary>
    /// One shared engine, so the app list loaded by WarmUp is reused by every later Search.
    /// </summary>
    public static SearchEngine Instance { get; } = new();

    /// <summary>Web search engines by name, each with the address a query is appended to.</summary>
    public static IReadOnlyDictionary<string, string> WebEngines { get; } = new Dictionary<string, string>
    {
        ["Google"] = "https://www.google.com/search?q=",
        ["Яндекс"] = "https://yandex.ru/search/?text=",
        ["DuckDuckGo"] = "https://duckduckgo.com/?q=",
        ["Bing"] = "https://www.bing.com/search?q=",
    };

    /// <summary>
    /// Vector path data for each kind of result; SearchResult parses a glyph into a Geometry only
    /// when a row first asks for it.
    /// </summary>
    const string FileGlyph = "M13,9V3.5L18.5,9M6,2C4.89,2 4,2.89 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2H6Z";
    const string NoteGlyph = "M6,2H14L20,8V20A2,2 0 0,1 18,22H6C4.89,22 4,21.1 4,20V4C4,2.89 4.89,2 6,2M13,3.5V9H18.5L13,3.5M8,11V13H16V11H8M8,15V17H16V15H8Z";
    const string BellGlyph = "M21,19V20H3V19L5,17V11C5,7.9 7.03,5.17 10,4.29C10,4.19 10,4.1 10,4A2,2 0 0,1 12,2A2,2 0 0,1 14,4C14,4.1 14,4.19 14,4.29C16.97,5.17 19,7.9 19,11V17L21,19M14,21A2,2 0 0,1 12,23A2,2 0 0,1 10,21";
    const string CommandGlyph = "M20,19V7H4V19H20M20,3A2,2 0 0,1 22,5V19A2,2 0 0,1 20,21H4A2,2 0 0,1 2,19V5C2,3.89 2.9,3 4,3H20M13,17V15H18V17H13M9.58,13L5.57,9H8.4L11.7,12.3C12.09,12.69 12.09,13.33 11.7,13.72L8.42,17H5.59L9.58,13Z";
    const string GearGlyph = "M12,8A4,4 0 0,1 16,12A4,4 0 0,1 12,16A4,4 0 0,1 8,12A4,4 0 0,1 12,8M12,10A2,2 0 0,0 10,12A2,2 0 0,0 12,14A2,2 0 0,0 14,12A2,2 0 0,0 12,10M10,22L9.6,19.1C9,18.9 8.5,18.6 8,18.2L5.3,19.3L3.3,15.8L5.6,14C5.5,13.3 5.5,12.7 5.6,12L3.3,10.2L5.3,6.7L8,7.8C8.5,7.4 9,7.1 9.6,6.9L10,4H14L14.4,6.9C15,7.1 15.5,7.4 16,7.8L18.7,6.7L20.7,10.2L18.4,12C18.5,12.7 18.5,13.3 18.4,14L20.7,15.8L18.7,19.3L16,18.2C15.5,18.6 15,18.9 14.4,19.1L14,22H10Z";
    const string WindowGlyph = "M4,4H20A2,2 0 0,1 22,6V18A2,2 0 0,1 20,20H4A2,2 0 0,1 2,18V6A2,2 0 0,1 4,4M4,8V18H20V8H4Z";
    const string WebGlyph = "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z";

    /// <summary>
    /// Each prefix ends in a space, so a bare "note" or a word like "notebook" starts no command;
    /// Search trims the query first, so "note " alone also starts none.
    /// </summary>
    static readonly string[] NotePrefixes = ["заметка ", "note "];
    static readonly string[] ReminderPrefixes = ["напомни ", "напоминание ", "remind "];

    /// <summary>The launcher's own commands: title, keywords, glyph, action.</summary>
    static readonly (string Title, string Keywords, string Glyph, Action Run)[] SpotCommands =
    [
        ("Заметки", "notes записи блокнот", NoteGlyph, App.ShowNotes),
        ("Новая заметка", "создать заметку note new", NoteGlyph, () => App.CreateNote("")),
        ("Напоминания", "reminders будильник", BellGlyph, App.ShowReminders),
        ("Новое напоминание", "создать напомнить remind", BellGlyph, () => App.ShowReminderEditor()),
        ("Настройки Спота", "settings параметры настроить", GearGlyph, App.ShowSettings),
    ];

    /// <summary>System commands: title, keywords, Windows program and arguments, other systems'.</summary>
    static readonly (string Title, string Keywords, string WinExe, string WinArgs, string Exe, string Args)[] SystemCommands =
    [
        ("Заблокировать компьютер", "lock блокировка", "rundll32.exe", "user32.dll,LockWorkStation", "loginctl", "lock-session"),
        ("Спящий режим", "sleep сон suspend", "rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0", "systemctl", "suspend"),
        ("Перезагрузить", "restart reboot перезагрузка", "shutdown.exe", "/r /t 0", "systemctl", "reboot"),
        ("Выключить компьютер", "shutdown power off выключение", "shutdown.exe", "/s /t 0", "systemctl", "poweroff"),
        ("Выйти из системы", "logout log off выход", "shutdown.exe", "/l", "loginctl", "terminate-user " + Environment.UserName),
    ];

    /// <summary>Windows settings pages: title, keywords, ms-settings address.</summary>
    static readonly (string Title, string Keywords, string Uri)[] SettingsPages =
    [
        ("Экран", "display дисплей разрешение яркость", "ms-settings:display"),
        ("Звук", "sound громкость audio", "ms-settings:sound"),
        ("Сеть и Интернет", "network wifi wi-fi сеть", "ms-settings:network"),
        ("Bluetooth и устройства", "bluetooth блютуз устройства", "ms-settings:bluetooth"),
        ("Персонализация", "personalization фон обои тема", "ms-settings:personalization"),
        ("Приложения", "apps программы удалить", "ms-settings:appsfeatures"),
        ("Конфиденциальность", "privacy безопасность", "ms-settings:privacy"),
        ("Центр обновления Windows", "update обновления", "ms-settings:windowsupdate"),
    ];

    /// <summary>
    /// Created once and kept for the engine's lifetime; WarmUp and Search share the same app
    /// provider.
    /// </summary>
    readonly AppsProvider _apps = new();
    readonly CalculatorProvider _calculator = new();
    readonly ClipboardProvider _clipboard = new();

    /// <summary>
    /// Starts the app list loading ahead of the first query, and does so only when app search is
    /// enabled.
    /// </summary>
    public void WarmUp()
    {
        if (SettingsService.Instance.Current.SearchApps) _apps.EnsureLoadedInBackground();
    }

    /// <summary>
    /// Collects results from every source in a fixed order, adds each result's usage boost, sorts
    /// by score, cuts the list to the result limit, and then appends the web search.
    /// </summary>
    public IReadOnlyList<SearchResult> Search(string query)
    {
        var settings = SettingsService.Instance.Current;
        var q = query.Trim();
        // An empty query returns either the latest clipboard entry or nothing, with no web result
        // and no ranking.
        if (q.Length == 0)
            return ClipboardProvider.CreateLatest() is { } latest ? [latest] : [];

        // A MaxResults of zero or less still gives a limit of one.
        int limit = Math.Max(1, settings.MaxResults);
        var results = new List<SearchResult>();
        // The calculator's answer, if the query parses as one, goes in first, so it wins any tie
        // in the sort below.
        if (_calculator.TryCreate(q) is { } value) results.Add(value);
        if (settings.SearchApps) results.AddRange(_apps.Search(q, limit));
        // The file index is searched by its own rules, and FileResult then rescores each hit
        // against its name.
        if (settings.SearchFiles) results.AddRange(FileIndex.Instance.Search(q, limit).Select(file => FileResult(file, q)));
        // Clipboard history is searched whatever the settings say.
        results.AddRange(_clipboard.Search(q, limit));
        // Notes and reminders are capped at five each; a reminder must not be dismissed and must
        // hold the query in its text, ignoring case.
        results.AddRange(NoteStore.Instance.Search(q, 5).Select(NoteResult));
        results.AddRange(ReminderStore.Instance.All()
            .Where(r => !r.Dismissed && r.Text.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .Take(5).Select(ReminderResult));
        results.AddRange(CreateCommands(q));
        // Command returns null when neither the title nor the keywords match, and OfType drops
        // those nulls.
        results.AddRange(SpotCommands.Select(c => Command(c.Title, c.Keywords, q, c.Glyph, "command", "Спот", c.Run)).OfType<SearchResult>());
        if (settings.SearchSystemCommands)
            results.AddRange(SystemCommands.Select(c => Command(c.Title, c.Keywords, q, CommandGlyph, "command", "Системная команда",
                () => { if (OperatingSystem.IsWindows()) Shell.Run(c.WinExe, c.WinArgs); else Shell.Run(c.Exe, c.Args); })).OfType<SearchResult>());
        if (settings.SearchWindowsSettings && OperatingSystem.IsWindows())
            results.AddRange(SettingsPages.Select(p => Command(p.Title, p.Keywords, q, GearGlyph, "settings", "Параметры Windows",
                () => Shell.Launch(p.Uri))).OfType<SearchResult>());
        if (settings.SearchOpenWindows) results.AddRange(OpenWindows.Search(q));

        // The boost is looked up by Key, so results that share a key get the same boost.
        foreach (var result in results) result.Score += UsageStore.Instance.Boost(result.Key);
        // OrderByDescending is stable, so equal scores keep the order in which the sources were
        // added. With the web search on, one slot is held back: for a limit of 8, the list keeps 7
        // ranked results and the web result makes 8.
        var ranked = results.OrderByDescending(r => r.Score).Take(settings.WebSearchEnabled ? limit - 1 : limit).ToList();
        // The web result is appended after sorting, so it always comes last whatever its score.
        if (settings.WebSearchEnabled && limit > 1) ranked.Add(WebResult(q, settings.WebSearchEngine));
        return ranked;
    }

    /// <summary>
    /// Scores a file by its name. A file the index returned but whose name does not fit the query
    /// still gets 220. For example, "report.txt" against "rep" is a prefix hit: 800 + (60 − 10) =
    /// 850.
    /// </summary>
    static SearchResult FileResult(IndexedFile file, string query)
    {
        int score = Fuzzy.MatchTitle(file.Name, query);
        return new SearchResult
        {
            Title = file.Name,
            Subtitle = file.Directory,
            Category = "Файл",
            Glyph = FileGlyph,
            Score = score > 0 ? score : 220,
            Key = "file:" + file.Path,
            Kind = "file",
            TargetPath = file.Path,
            Activate = () => Shell.Launch(file.Path),
            Reveal = () => Shell.Reveal(file.Path)
        };
    }

    /// <summary>
    /// Every note hit gets a flat 500 whatever the match, and activating it opens that note.
    /// </summary>
    static SearchResult NoteResult(NoteEntry note) => new()
    {
        Title = note.Title,
        Subtitle = "Заметка · " + note.UpdatedText,
        Category = "Заметка",
        Glyph = NoteGlyph,
        Score = 500,
        Key = "note:" + note.Id,
        Kind = "note",
        CopyText = note.Text,
        Activate = () => App.ShowNote(note)
    };

    /// <summary>
    /// Reminder hits also score a flat 500, and activating one opens the reminders view at that
    /// entry.
    /// </summary>
    static SearchResult ReminderResult(ReminderEntry reminder) => new()
    {
        Title = reminder.Text,
        Subtitle = "Напоминание · " + reminder.DueText,
        Category = "Напоминание",
        Glyph = BellGlyph,
        Score = 500,
        Key = "reminder:" + reminder.Id,
        Kind = "reminder",
        CopyText = reminder.Text,
        Activate = () => App.ShowReminders(reminder)
    };

    /// <summary>"заметка купить хлеб" creates that note; "напомни позвонить" opens the reminder editor.</summary>
    static IEnumerable<SearchResult> CreateCommands(string query)
    {
        // A score of 1500 puts a create command above even an exact title match (1000) before
        // boosts are added.
        if (RestAfter(query, NotePrefixes) is { } note)
            yield return new SearchResult
            {
                Title = "Создать заметку: " + note, Subtitle = "Новая заметка", Category = "Спот", Glyph = NoteGlyph,
                Score = 1500, Kind = "command", Activate = () => App.CreateNote(note)
            };
        if (RestAfter(query, ReminderPrefixes) is { } reminder)
            yield return new SearchResult
            {
                Title = "Напомнить: " + reminder, Subtitle = "Новое напоминание", Category = "Спот", Glyph = BellGlyph,
                Score = 1500, Kind = "command", Activate = () => App.CreateReminder(reminder)
            };
    }

    /// <summary>
    /// Returns the text after the first prefix the query starts with, ignoring case and trimmed, or
    /// null when no prefix matches or nothing but spaces follows. For example, "Note  купить хлеб"
    /// gives "купить хлеб".
    /// </summary>
    static string? RestAfter(string query, string[] prefixes)
    {
        var prefix = prefixes.FirstOrDefault(p => query.StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
        var rest = prefix is null ? "" : query[prefix.Length..].Trim();
        return rest.Length > 0 ? rest : null;
    }

    /// <summary>A title hit counts in full; a keyword hit counts 90 less, as in the clipboard command.</summary>
    static SearchResult? Command(string title, string keywords, string query, string glyph, string kind, string subtitle, Action run)
    {
        // For example, "Звук" against "audio" scores 0 on the title; the keyword "audio" is an
        // exact hit worth 1000, so the result scores 910.
        int score = Fuzzy.MatchTitle(title, query);
        if (score == 0) score = Fuzzy.MatchKeywords(keywords, query) - 90;
        // The key joins kind and title, so the same command keeps its usage count across searches.
        return score <= 0 ? null : new SearchResult
        {
            Title = title, Subtitle = subtitle, Category = subtitle, Glyph = glyph, Score = score,
            Key = kind + ":" + title, Kind = kind, Activate = run
        };
    }

    /// <summary>
    /// An engine name that is not in WebEngines falls back to the first key the dictionary yields.
    /// </summary>
    static SearchResult WebResult(string query, string engine)
    {
        var name = WebEngines.ContainsKey(engine) ? engine : WebEngines.Keys.First();
        // The query is escaped, so spaces, "&" and non-ASCII letters reach the engine as one
        // parameter.
        var url = WebEngines[name] + Uri.EscapeDataString(query);
        return new SearchResult
        {
            Title = $"Искать «{query}» в {name}", Subtitle = url, Category = "Интернет", Glyph = WebGlyph,
            Kind = "web", CopyText = url, Activate = () => Shell.Launch(url)
        };
    }

    /// <summary>Visible, titled top-level windows of other programs; Windows only.</summary>
    static class OpenWindows
    {
        /// <summary>
        /// Walks every top-level window through EnumWindows and keeps those that are visible, have
        /// a title, belong to another process and match the query.
        /// </summary>
        public static IEnumerable<SearchResult> Search(string query)
        {
            if (!OperatingSystem.IsWindows()) return [];
            var results = new List<SearchResult>();
            EnumWindows((window, _) =>
            {
                // Titles longer than the 256-character buffer are cut short by GetWindowText
                // before they are scored.
                var title = new StringBuilder(256);
                // Windows that belong to this process are skipped, so the palette never lists
                // itself.
                GetWindowThreadProcessId(window, out var process);
                if (IsWindowVisible(window) && process != Environment.ProcessId && GetWindowText(window, title, title.Capacity) > 0)
                {
                    int score = Fuzzy.MatchTitle(title.ToString(), query);
                    if (score > 0)
                        results.Add(new SearchResult
                        {
                            Title = title.ToString(), Subtitle = "Открытое окно", Category = "Окно", Glyph = WindowGlyph,
                            Score = score, Kind = "window", Activate = () => SetForegroundWindow(window)
                        });
                }
                // Returning true lets EnumWindows go on to the next window.
                return true;
            }, 0);
            return results;
        }

        /// <summary>
        /// The lambda passed to EnumWindows is only called during that synchronous call, so nothing
        /// has to keep the delegate alive afterwards.
        /// </summary>
        delegate bool EnumWindowsProc(nint window, nint data);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, nint data);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(nint window);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(nint window, StringBuilder text, int capacity);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(nint window, out int process);

        /// <summary>
        /// Brings the chosen window to the front when a window result is activated.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(nint window);
    }
}
