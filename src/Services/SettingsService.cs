/*
 * Loads and saves the launcher settings as indented JSON in the user's application data folder.
 * Load reads the file once at start; a missing file marks the first run, and an unreadable one
 * falls back to the defaults. Save writes Current back and raises Saved.
 */
namespace Jalvotia.Services;

/// <summary>Все настройки Спота; значения по умолчанию — для первого запуска.</summary>
public sealed class AppSettings
{
    public string Hotkey { get; set; } = "Alt+Space";
    public string ClipboardHotkey { get; set; } = "Ctrl+Shift+V";
    public bool OnboardingCompleted { get; set; }
    public bool StartWithWindows { get; set; }
    public bool HideOnFocusLoss { get; set; } = true;
    public int MaxResults { get; set; } = 20;
    public bool ShowPreview { get; set; } = true;

    public bool ClipboardEnabled { get; set; } = true;
    public bool ClipboardToast { get; set; } = true;
    public int ClipboardLimit { get; set; } = 200;

    public List<string> FileRoots { get; set; } = DefaultRoots();

    public string AccentHex { get; set; } = "#3882F6";
    public bool FollowSystemTheme { get; set; } = true;
    public bool IsDark { get; set; }

    public bool SearchApps { get; set; } = true;
    public bool SearchFiles { get; set; } = true;
    public bool SearchOpenWindows { get; set; } = true;
    public bool SearchSystemCommands { get; set; } = true;
    public bool SearchWindowsSettings { get; set; } = true;
    public bool WebSearchEnabled { get; set; } = false;
    public string WebSearchEngine { get; set; } = "Google";

    /// <summary>
    /// The user's desktop, documents and downloads, as far as they exist.
    /// </summary>
    static List<string> DefaultRoots()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new[] { "Desktop", "Documents", "Downloads" }
            .Select(name => Path.Combine(home, name))
            .Where(Directory.Exists)
            .ToList();
    }
}

public sealed class SettingsService
{
    public static SettingsService Instance { get; } = new();

    public AppSettings Current { get; private set; } = new();

    /// <summary>True when Load found no settings file.</summary>
    public bool IsFirstRun { get; private set; }

    /// <summary>Raised after every Save, on the saving thread.</summary>
    public event Action? Saved;

    public string FolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Jalvotia");

    public string FilePath => Path.Combine(FolderPath, "settings.json");

    public void Load()
    {
        IsFirstRun = !File.Exists(FilePath);
        Current = JsonFile.Read<AppSettings>(FilePath) ?? new AppSettings();
    }

    public void Save()
    {
        JsonFile.Write(FilePath, Current);
        Saved?.Invoke();
    }
}
