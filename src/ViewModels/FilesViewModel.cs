/*
 * Keeps the list of indexed folders, copied at start from AppSettings.FileRoots. Each add or
 * remove changes both that list and the settings list, saves the settings, then has the shared
 * FileIndex rebuild from the settings list. IndexStatus is refilled from the index after each
 * rebuild request and whenever the index raises Updated, posted to the UI thread. StatusMessage
 * and HasError drive two derived visibility flags.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvotia.Search;
using Jalvotia.Services;

namespace Jalvotia.ViewModels;

/// <summary>
/// Настройки поиска по файлам: папки, которые индексируются.
/// Записи пишутся прямо в <see cref="AppSettings.FileRoots"/> и сохраняются сразу
/// при добавлении или удалении папки.
/// </summary>
public partial class FilesViewModel : ViewModelBase
{
    /// <summary>
    /// Re-reads SettingsService.Instance.Current on every access instead of caching it.
    /// </summary>
    private static AppSettings Settings => SettingsService.Instance.Current;

    public ObservableCollection<string> Roots { get; } = new();

    [ObservableProperty] private string _newRoot = "";

    /// <summary>
    /// A new message changes both derived flags, while HasError only affects ShowSuccessStatus.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStatus))]
    [NotifyPropertyChangedFor(nameof(ShowSuccessStatus))]
    private string _statusMessage = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSuccessStatus))]
    private bool _hasError;

    [ObservableProperty] private string _indexStatus = "";

    public Geometry FolderIcon { get; } = Geometry.Parse(
        "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8A2,2 0 0,0 20,6H12L10,4Z");
    public Geometry CloseIcon { get; } = Geometry.Parse(
        "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z");
    public Geometry RefreshIcon { get; } = Geometry.Parse(
        "M16.56,5.44L15.11,6.89C16.84,7.94 18,9.83 18,12A6,6 0 0,1 12,18A6,6 0 0,1 6,12C6,9.83 7.16,7.94 8.88,6.88L7.44,5.44C5.36,6.88 4,9.28 4,12A8,8 0 0,0 12,20A8,8 0 0,0 20,12C20,9.28 18.64,6.88 16.56,5.44M11,3V13H13V3H11Z");

    public FilesViewModel()
    {
        foreach (var root in Settings.FileRoots)
            Roots.Add(root);
        // Fills IndexStatus with the index's current state before any Updated event arrives.
        Refresh();
        FileIndex.Instance.Updated += OnIndexUpdated;
    }

    /// <summary>
    /// Roots has no change handler, so AddRoot and RemoveRoot raise HasRoots themselves at the end.
    /// </summary>
    public bool HasRoots => Roots.Count > 0;
    public bool ShowStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool ShowSuccessStatus => ShowStatus && !HasError;

    /// <summary>Добавляет папку в список индексируемых (сохраняется в настройках).</summary>
    public void AddRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        string full;
        try
        {
            // Trims whitespace, then surrounding double quotes, expands %VAR% environment
            // variables and resolves the result to an absolute path. For example, a pasted `
            // "%USERPROFILE%\Docs" ` becomes the expanded full path. Any exception here counts as
            // an invalid path.
            full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
        }
        catch
        {
            ShowError("Некорректный путь к папке.");
            return;
        }

        if (!Directory.Exists(full))
        {
            ShowError("Папка не найдена.");
            return;
        }
        // Duplicates are compared as full paths, ignoring case, so C:\Docs and c:\docs count as
        // one folder.
        if (Roots.Contains(full, StringComparer.OrdinalIgnoreCase))
        {
            ShowError("Эта папка уже добавлена.");
            return;
        }

        // The settings list must be updated before Rebuild, because Rebuild reads
        // Settings.FileRoots rather than Roots.
        Roots.Add(full);
        Settings.FileRoots.Add(full);
        SettingsService.Instance.Save();
        NewRoot = "";
        HasError = false;
        StatusMessage = "Папка добавлена, индекс перестраивается.";
        Rebuild();
        OnPropertyChanged(nameof(HasRoots));
    }

    public void RemoveRoot(string? path)
    {
        if (path == null) return;
        // The list removes only an exact match, while the settings drop every entry equal to path
        // ignoring case. A path not in the list still triggers a save and a rebuild.
        Roots.Remove(path);
        Settings.FileRoots.RemoveAll(root => string.Equals(root, path, StringComparison.OrdinalIgnoreCase));
        SettingsService.Instance.Save();
        HasError = false;
        StatusMessage = "Папка удалена из индекса.";
        Rebuild();
        OnPropertyChanged(nameof(HasRoots));
    }

    [RelayCommand]
    private void AddTypedRoot() => AddRoot(NewRoot);

    [RelayCommand]
    private void Reindex()
    {
        Rebuild();
        StatusMessage = "Индекс перестраивается в фоне.";
        HasError = false;
    }

    private void Rebuild()
    {
        // The index receives the settings list itself. Refresh then reports IsIndexing and Count
        // as they stand right after the call.
        FileIndex.Instance.Rebuild(Settings.FileRoots);
        Refresh();
    }

    /// <summary>
    /// Posting to the UI dispatcher means IndexStatus, which the view binds, is always set on the
    /// UI thread whichever thread raises Updated.
    /// </summary>
    private void OnIndexUpdated() => Dispatcher.UIThread.Post(Refresh);

    private void Refresh()
    {
        var index = FileIndex.Instance;
        // N0 prints the count with group separators and no decimals, for example 12345 as 12,345.
        // The separator follows the current culture.
        IndexStatus = index.IsIndexing
            ? $"Идёт индексация · {index.Count:N0} файлов"
            : $"Файлов в индексе: {index.Count:N0}";
    }

    /// <summary>
    /// Used by AddRoot's three rejections, and it leaves both folder lists unchanged.
    /// </summary>
    private void ShowError(string message)
    {
        HasError = true;
        StatusMessage = message;
    }
}
