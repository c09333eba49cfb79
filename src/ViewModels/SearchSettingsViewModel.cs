/*
 * Backs the search settings page: the sources the palette searches, the web search and its engine,
 * and the preview panel. Each change is written to the shared settings and saved at once; the
 * search engine reads the flags on every query.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Jalvotia.Search;
using Jalvotia.Services;

namespace Jalvotia.ViewModels;

public partial class SearchSettingsViewModel : ViewModelBase
{
    private static AppSettings Settings => SettingsService.Instance.Current;

    [ObservableProperty] private bool _searchApps = Settings.SearchApps;
    [ObservableProperty] private bool _searchFiles = Settings.SearchFiles;
    [ObservableProperty] private bool _searchOpenWindows = Settings.SearchOpenWindows;
    [ObservableProperty] private bool _searchSystemCommands = Settings.SearchSystemCommands;
    [ObservableProperty] private bool _searchWindowsSettings = Settings.SearchWindowsSettings;
    [ObservableProperty] private bool _webSearchEnabled = Settings.WebSearchEnabled;
    [ObservableProperty] private bool _showPreview = Settings.ShowPreview;
    [ObservableProperty] private string _selectedSearchEngine = Settings.WebSearchEngine;

    public IReadOnlyList<string> SearchEngines { get; } = SearchEngine.WebEngines.Keys.ToList();

    partial void OnSearchAppsChanged(bool value) => Save(() => Settings.SearchApps = value);
    partial void OnSearchFilesChanged(bool value) => Save(() => Settings.SearchFiles = value);
    partial void OnSearchOpenWindowsChanged(bool value) => Save(() => Settings.SearchOpenWindows = value);
    partial void OnSearchSystemCommandsChanged(bool value) => Save(() => Settings.SearchSystemCommands = value);
    partial void OnSearchWindowsSettingsChanged(bool value) => Save(() => Settings.SearchWindowsSettings = value);
    partial void OnWebSearchEnabledChanged(bool value) => Save(() => Settings.WebSearchEnabled = value);
    partial void OnShowPreviewChanged(bool value) => Save(() => Settings.ShowPreview = value);
    partial void OnSelectedSearchEngineChanged(string value) => Save(() => Settings.WebSearchEngine = value);

    private static void Save(Action change)
    {
        change();
        SettingsService.Instance.Save();
    }
}
