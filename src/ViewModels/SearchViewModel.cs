/*
 * Holds the state of the launcher's search window and drives it from two inputs: the query text
 * and the selected result. Each change to Query restarts a 110 ms timer. When the timer fires,
 * RunSearch replaces Results, selects the first one and raises SearchCompleted. Each change to
 * Selected rebuilds the preview text and closes any open actions list. _previewVersion lets an
 * image thumbnail that finishes loading late be thrown away. Activating a result or running one of
 * its actions records the result's key in UsageStore.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Jalvotia.Search;
using Jalvotia.Services;

namespace Jalvotia.ViewModels;

public partial class SearchViewModel : ViewModelBase
{
    /// <summary>
    /// IsImage compares these against a lowercased extension, so each entry must be lowercase and
    /// include the leading dot.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tiff", ".ico"];

    /// <summary>
    /// Restarted on every query change, so a search runs only once typing has paused for 110 ms.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// A generation counter that ResetPreview and UpdatePreview increment. A thumbnail load keeps
    /// the value it started with and drops its bitmap if the counter has moved on.
    /// </summary>
    private int _previewVersion;

    private SearchEngine Engine => SearchEngine.Instance;

    /// <summary>
    /// Raised only by the debounce timer, not by the direct RunSearch calls in the constructor and
    /// Clear.
    /// </summary>
    public event Action? SearchCompleted;

    public ObservableCollection<SearchResult> Results { get; } = new();
    public ObservableCollection<SearchAction> Actions { get; } = new();

    public Geometry? SearchIcon { get; } = Geometry.Parse(
        "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z");

    [ObservableProperty] private SearchResult? _selected;
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private bool _hasPreview;
    [ObservableProperty] private bool _hasPreviewImage;
    [ObservableProperty] private string _previewTitle = "";
    [ObservableProperty] private string _previewSubtitle = "";
    [ObservableProperty] private string _previewMeta = "";
    [ObservableProperty] private string _previewPath = "";
    [ObservableProperty] private IImage? _previewImage;
    [ObservableProperty] private bool _hasActions;
    [ObservableProperty] private SearchAction? _selectedAction;

    public bool HasResults => Results.Count > 0;
    /// <summary>
    /// These depend on both Query and Results, and NotifyState refreshes them on every query or
    /// collection change.
    /// </summary>
    public bool ShowEmpty => Results.Count == 0 && Query.Trim().Length > 0;
    public bool ShowTips => Query.Trim().Length == 0;
    public string CounterText => Results.Count == 0 ? "" : $"{Results.Count}";
    public bool HasPreviewSubtitle => PreviewSubtitle.Length > 0;
    public bool HasPreviewMeta => PreviewMeta.Length > 0;
    public bool HasPreviewPath => PreviewPath.Length > 0;
    public string ClipboardHotkey => SettingsService.Instance.Current.ClipboardHotkey;
    public IImage? PreviewIcon => Selected?.Icon;
    public Geometry? PreviewGlyph => Selected?.GlyphGeometry;
    public bool HasPreviewIcon => PreviewIcon != null;
    public bool HasPreviewGlyph => !HasPreviewIcon && PreviewGlyph != null;
    /// <summary>
    /// The actions list takes priority over the preview. For example, with actions open and a
    /// preview available, the width is 1040, not 940.
    /// </summary>
    public double WindowWidth => HasActions ? 1040 : HasPreview ? 940 : 880;
    public bool HasActionItems => Actions.Count > 0;
    public bool ShowPreviewPanel => HasPreview && !HasActions;
    public bool ShowActionsHint => HasResults && !HasActions;
    public bool ShowBackHint => HasActions;
    public string ActionTarget => Selected?.Title ?? "";
    public bool HasActionIcon => Selected?.Icon != null;
    public bool HasActionGlyph => Selected?.Icon == null && Selected?.GlyphGeometry != null;
    public IImage? ActionIcon => Selected?.Icon;
    public Geometry? ActionGlyph => Selected?.GlyphGeometry;

    public SearchViewModel()
    {
        // Clear and each Add raise CollectionChanged, so during RunSearch NotifyState runs once
        // per added item.
        Results.CollectionChanged += (_, _) => NotifyState();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
        _debounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per pause rather than every 110 ms.
            _debounce.Stop();
            RunSearch();
            SearchCompleted?.Invoke();
        };
        SettingsService.Instance.Saved += OnSettingsSaved;
        Engine.WarmUp();
        // Fills Results for the empty query before anything is typed; no SearchCompleted is raised
        // here.
        RunSearch();
    }

    private void OnSettingsSaved()
    {
        // Saved is handled from any thread, so the notification is posted to the UI thread when
        // raised elsewhere.
        if (Dispatcher.UIThread.CheckAccess()) OnPropertyChanged(nameof(ClipboardHotkey));
        else Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(ClipboardHotkey)));
    }

    public void RunSearch()
    {
        // The raw Query is passed untrimmed; trimming is left to the engine.
        var list = Engine.Search(Query);
        Results.Clear();
        foreach (var r in list) Results.Add(r);
        // Assigning Selected runs OnSelectedChanged, which updates the preview and closes actions.
        // If the same object is assigned again, no change event fires.
        Selected = Results.Count > 0 ? Results[0] : null;
        NotifyState();
    }

    public void Clear()
    {
        // Closed first so an actions list built for the old selection does not stay visible.
        CloseActions();
        // If Query was not already empty, this also restarts the timer, so a second search and
        // SearchCompleted follow 110 ms after the immediate one.
        Query = "";
        RunSearch();
    }

    public void OpenActions()
    {
        if (Selected == null) return;
        Actions.Clear();
        foreach (var a in SearchActions.Build(Selected)) Actions.Add(a);
        // When Build returns nothing, the panel stays closed, but the old action items have still
        // been cleared.
        HasActions = Actions.Count > 0;
        SelectedAction = Actions.Count > 0 ? Actions[0] : null;
        NotifyActionState();
    }

    public void CloseActions()
    {
        // Already closed and empty, so the notifications are skipped.
        if (!HasActions && Actions.Count == 0) return;
        HasActions = false;
        SelectedAction = null;
        Actions.Clear();
        NotifyActionState();
    }

    public void MoveAction(int delta)
    {
        if (Actions.Count == 0) return;
        // IndexOf gives -1 if SelectedAction is not in the list, so a delta of 1 then lands on the
        // first item.
        var index = SelectedAction == null ? 0 : Actions.IndexOf(SelectedAction);
        // Wraps in both directions. For example, with 3 actions, index 0 and delta -1: -1 % 3 is
        // -1, and adding 3 gives 2, the last item.
        index = (index + delta) % Actions.Count;
        if (index < 0) index += Actions.Count;
        SelectedAction = Actions[index];
    }

    public void RunSelectedAction()
    {
        var action = SelectedAction;
        if (action?.Execute == null) return;
        // Usage is recorded under the selected result's key before Execute runs, so it is counted
        // even if Execute throws.
        UsageStore.Instance.Record(Selected?.Key);
        action.Execute();
        ActionCompleted?.Invoke();
    }

    public event Action? ActionCompleted;

    private void NotifyActionState()
    {
        OnPropertyChanged(nameof(HasActionItems));
        OnPropertyChanged(nameof(ActionTarget));
        OnPropertyChanged(nameof(HasActionIcon));
        OnPropertyChanged(nameof(HasActionGlyph));
        OnPropertyChanged(nameof(ActionIcon));
        OnPropertyChanged(nameof(ActionGlyph));
    }

    public void MoveSelection(int delta)
    {
        if (Results.Count == 0) return;
        // Uses the same wrap-around as MoveAction: with 4 results and index 3, a delta of 1 gives
        // 4 % 4 = 0.
        var index = Selected == null ? 0 : Results.IndexOf(Selected);
        index = (index + delta) % Results.Count;
        if (index < 0) index += Results.Count;
        Selected = Results[index];
    }

    public void ActivateSelected(bool reveal)
    {
        if (Selected == null) return;
        Activate(Selected, reveal);
    }

    public void Activate(SearchResult result, bool reveal)
    {
        // Reveal runs only when asked for and present; otherwise Activate runs if set. Usage is
        // recorded either way.
        if (reveal && result.Reveal != null) result.Reveal();
        else result.Activate?.Invoke();
        UsageStore.Instance.Record(result.Key);
    }

    private void ResetPreview()
    {
        // Incrementing the version invalidates any thumbnail still loading.
        _previewVersion++;
        HasPreview = false;
        HasPreviewImage = false;
        PreviewImage = null;
        PreviewTitle = "";
        PreviewSubtitle = "";
        PreviewMeta = "";
        PreviewPath = "";
        NotifyPreviewIcons();
    }

    private void UpdatePreview(SearchResult? value)
    {
        _previewVersion++;
        HasPreviewImage = false;
        PreviewImage = null;
        // A preview needs a selection, the ShowPreview setting turned on, a non-blank query and
        // one of the listed kinds. Anything else hides the panel and blanks its text.
        var show = value != null && SettingsService.Instance.Current.ShowPreview && Query.Trim().Length > 0
            && value.Kind is "file" or "note" or "folder" or "window" or "app" or "settings" or "reminder" or "command" or "clipboard";
        HasPreview = show;
        if (!show || value == null)
        {
            PreviewTitle = "";
            PreviewSubtitle = "";
            PreviewMeta = "";
            PreviewPath = "";
            NotifyPreviewIcons();
            return;
        }
        PreviewTitle = value.Title;
        PreviewSubtitle = value.Subtitle;
        PreviewPath = value.TargetPath ?? "";
        PreviewMeta = "";
        switch (value.Kind)
        {
            case "file":
                // The current version is passed so the image load can tell whether the selection
                // changed while it ran.
                FillFilePreview(value, _previewVersion);
                break;
            case "folder":
                PreviewMeta = "Папка";
                break;
            case "app":
                PreviewMeta = "Приложение";
                break;
            case "settings":
                PreviewMeta = "Параметры Windows";
                break;
            case "command":
                PreviewMeta = "Системная команда";
                break;
            case "window":
                PreviewMeta = "Открытое окно";
                break;
            case "clipboard":
                PreviewMeta = "Буфер обмена";
                break;
            case "note":
                PreviewMeta = "Заметка";
                break;
            case "reminder":
                PreviewMeta = "Напоминание";
                break;
        }
        NotifyPreviewIcons();
    }

    private void FillFilePreview(SearchResult value, int version)
    {
        var path = value.TargetPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            PreviewMeta = "Файл";
            return;
        }
        try
        {
            var info = new System.IO.FileInfo(path);
            if (!info.Exists)
            {
                PreviewMeta = "Файл";
                return;
            }
            // For example, a 1536-byte file gives "1.5 КБ" followed by the last write time in
            // local time.
            PreviewMeta = $"{FormatSize(info.Length)} · изменён {info.LastWriteTime:dd.MM.yyyy HH:mm}";
            // Thumbnails are loaded only for the listed extensions and for files up to 40 MiB;
            // larger images keep the text-only preview.
            if (!IsImage(path) || info.Length > 40 * 1024 * 1024) return;
            // Not awaited, so the size and date appear at once and the image arrives later.
            _ = LoadPreviewImageAsync(path, version);
        }
        catch
        {
            // Any failure reading file information falls back to the plain label, with no size or
            // date.
            PreviewMeta = "Файл";
        }
    }

    private async System.Threading.Tasks.Task LoadPreviewImageAsync(string path, int version)
    {
        // Read or decode failures are swallowed, leaving the preview without an image.
        try
        {
            var bitmap = await System.Threading.Tasks.Task.Run(() =>
            {
                using var stream = System.IO.File.OpenRead(path);
                // Decoded on a pool thread and scaled to 480 pixels wide, which keeps the UI
                // responsive and memory bounded.
                return Bitmap.DecodeToWidth(stream, 480, BitmapInterpolationMode.HighQuality);
            });
            // Another preview update ran during the load, so this bitmap is stale and is disposed
            // rather than shown.
            if (version != _previewVersion)
            {
                bitmap.Dispose();
                return;
            }
            PreviewImage = bitmap;
            HasPreviewImage = true;
        }
        catch
        {
        }
    }

    private void NotifyPreviewIcons()
    {
        OnPropertyChanged(nameof(PreviewIcon));
        OnPropertyChanged(nameof(PreviewGlyph));
        OnPropertyChanged(nameof(HasPreviewIcon));
        OnPropertyChanged(nameof(HasPreviewGlyph));
    }

    private static bool IsImage(string path)
    {
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return Array.Exists(ImageExtensions, x => x == ext);
    }

    /// <summary>
    /// Uses 1024-based steps with at most one decimal. For example, 5,242,880 bytes gives "5 МБ",
    /// while 1023 bytes stays "1023 Б".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        double n = bytes;
        if (n >= 1024 * 1024 * 1024) return $"{n / (1024 * 1024 * 1024):0.#} ГБ";
        if (n >= 1024 * 1024) return $"{n / (1024 * 1024):0.#} МБ";
        if (n >= 1024) return $"{n / 1024:0.#} КБ";
        return $"{bytes} Б";
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowTips));
        OnPropertyChanged(nameof(CounterText));
        OnPropertyChanged(nameof(ShowActionsHint));
    }

    /// <summary>
    /// Actions belong to the previously selected item, so they are closed whenever the selection
    /// changes.
    /// </summary>
    partial void OnSelectedChanged(SearchResult? value)
    {
        UpdatePreview(value);
        if (HasActions) CloseActions();
    }

    partial void OnQueryChanged(string value)
    {
        // Called right away so ShowTips and ShowEmpty react to the text before the debounced
        // search runs.
        NotifyState();
        _debounce.Stop();
        _debounce.Start();
        // Until the search runs, the preview reflects the old selection checked against the new
        // query; a blank query clears the preview completely.
        if (string.IsNullOrWhiteSpace(value)) ResetPreview();
        else UpdatePreview(Selected);
    }

    /// <summary>
    /// WindowWidth and ShowPreviewPanel are computed from HasPreview and must be re-announced when
    /// it changes.
    /// </summary>
    partial void OnHasPreviewChanged(bool value)
    {
        OnPropertyChanged(nameof(WindowWidth));
        OnPropertyChanged(nameof(ShowPreviewPanel));
    }

    partial void OnPreviewSubtitleChanged(string value) => OnPropertyChanged(nameof(HasPreviewSubtitle));
    partial void OnPreviewMetaChanged(string value) => OnPropertyChanged(nameof(HasPreviewMeta));
    partial void OnPreviewPathChanged(string value) => OnPropertyChanged(nameof(HasPreviewPath));

    /// <summary>
    /// The layout and hints are computed from HasActions, so the view re-reads them when the
    /// actions panel opens or closes.
    /// </summary>
    partial void OnHasActionsChanged(bool value)
    {
        OnPropertyChanged(nameof(WindowWidth));
        OnPropertyChanged(nameof(HasActionIcon));
        OnPropertyChanged(nameof(HasActionGlyph));
        OnPropertyChanged(nameof(ShowPreviewPanel));
        OnPropertyChanged(nameof(ShowActionsHint));
        OnPropertyChanged(nameof(ShowBackHint));
    }
}
