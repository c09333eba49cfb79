/*
 * Loads the current settings and hotkey registration state into bindable properties, then writes
 * each later change back to the shared settings object and saves it. The _applying flag keeps the
 * change handlers silent while the constructor or a rollback assigns properties. A hotkey change
 * goes to HotkeyService first and is saved only if registration succeeds. Otherwise the previous
 * combination is registered again and shown with an error. The commands open the clipboard history
 * window, or clear the store and refresh the entry count.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvotia.Services;

namespace Jalvotia.ViewModels;

/// <summary>Раздел общих настроек: автозапуск, горячие клавиши, поиск и история буфера обмена.</summary>
public partial class GeneralViewModel : ViewModelBase
{
    /// <summary>
    /// While true, every On...Changed handler returns at once, so assignments made by the
    /// constructor or a rollback neither register hotkeys nor save.
    /// </summary>
    private bool _applying;

    /// <summary>
    /// Each access reads the shared settings instance; handlers change it in place and then call
    /// Save to persist it.
    /// </summary>
    private static AppSettings Settings => SettingsService.Instance.Current;

    /// <summary>
    /// The constructor assigns saved values without checking them against these option lists.
    /// </summary>
    public IReadOnlyList<string> HotkeyOptions { get; } =
        ["Alt+Space", "Ctrl+Space", "Ctrl+Alt+Space", "Ctrl+Shift+Space", "Alt+Q", "Ctrl+Q"];

    public IReadOnlyList<int> MaxResultsOptions { get; } = [10, 15, 20, 30, 40];

    public IReadOnlyList<int> ClipboardLimitOptions { get; } = [50, 100, 200, 500];

    public IReadOnlyList<string> ClipboardHotkeyOptions { get; } =
        ["Ctrl+Shift+V", "Alt+V", "Ctrl+Alt+C", "Ctrl+Shift+F9"];

    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _hideOnFocusLoss;
    [ObservableProperty] private string _hotkey = "Alt+Space";
    [ObservableProperty] private int _maxResults = 20;
    [ObservableProperty] private string _hotkeyStatus = "";
    [ObservableProperty] private bool _hasHotkeyError;

    [ObservableProperty] private bool _clipboardEnabled = true;
    [ObservableProperty] private bool _clipboardToast = true;
    [ObservableProperty] private int _clipboardLimit = 200;
    [ObservableProperty] private string _clipboardHotkey = "Ctrl+Shift+V";
    [ObservableProperty] private string _clipboardHotkeyStatus = "";
    [ObservableProperty] private bool _hasClipboardHotkeyError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasClipboardStatus))]
    private string _clipboardStatusMessage = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClipboardCountText))]
    private int _clipboardCount;

    public GeneralViewModel()
    {
        // The autostart state is read from the startup registration rather than from the settings.
        _applying = true;
        StartWithWindows = StartupRegistration.IsEnabled();
        HideOnFocusLoss = Settings.HideOnFocusLoss;
        Hotkey = Settings.Hotkey;
        MaxResults = Settings.MaxResults;
        // The main hotkey status reflects the service state at construction time. HasHotkeyError
        // stays false here.
        HotkeyStatus = HotkeyService.Instance.IsRegistered
            ? "Активна: " + Settings.Hotkey
            : "Не зарегистрирована";

        ClipboardEnabled = Settings.ClipboardEnabled;
        ClipboardToast = Settings.ClipboardToast;
        ClipboardLimit = Settings.ClipboardLimit;
        ClipboardHotkey = Settings.ClipboardHotkey;
        ClipboardCount = ClipboardStore.Instance.Count;
        // Unlike the main hotkey, the clipboard hotkey takes both its error flag and its message
        // from the service state.
        HasClipboardHotkeyError = !HotkeyService.Instance.IsClipboardRegistered;
        ClipboardHotkeyStatus = HotkeyService.Instance.IsClipboardRegistered
            ? "Активна: " + Settings.ClipboardHotkey
            : HotkeyService.Instance.ClipboardLastError ?? "Не зарегистрирована";
        _applying = false;
    }

    public bool HasClipboardStatus => ClipboardStatusMessage.Length > 0;

    /// <summary>
    /// N0 adds group separators for the current culture, e.g. 1200 gives "1,200" in en-US.
    /// </summary>
    public string ClipboardCountText => $"Записей в истории: {ClipboardCount:N0}";

    [RelayCommand]
    private void OpenClipboardHistory()
    {
        App.ShowClipboard();
    }

    [RelayCommand]
    private void ClearClipboardHistory()
    {
        ClipboardStore.Instance.Clear();
        // The count is re-read from the store rather than set to zero.
        ClipboardCount = ClipboardStore.Instance.Count;
        ClipboardStatusMessage = "История очищена.";
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_applying) return;
        StartupRegistration.Apply(value);
        Settings.StartWithWindows = value;
        SettingsService.Instance.Save();
    }

    partial void OnHideOnFocusLossChanged(bool value)
    {
        if (_applying) return;
        Settings.HideOnFocusLoss = value;
        SettingsService.Instance.Save();
    }

    partial void OnHotkeyChanged(string value)
    {
        // Null or blank selections are ignored.
        if (_applying || string.IsNullOrWhiteSpace(value)) return;

        if (HotkeyService.Instance.TryRegister(value))
        {
            Settings.Hotkey = value;
            SettingsService.Instance.Save();
            HasHotkeyError = false;
            HotkeyStatus = "Активна: " + value;
            return;
        }

        // Не получилось — возвращаем прежнюю комбинацию.
        var error = HotkeyService.Instance.LastError ?? "Не удалось зарегистрировать комбинацию.";
        // Settings.Hotkey still holds the old value here, so this registers the previous
        // combination again; its result is not checked.
        HotkeyService.Instance.TryRegister(Settings.Hotkey);
        HasHotkeyError = true;
        HotkeyStatus = error;
        // The property is reverted with the flag set so this handler does not run again. For
        // example, if Alt+Q fails while Alt+Space is saved, Alt+Space is registered again, the
        // error is shown, and the picker returns to Alt+Space.
        _applying = true;
        Hotkey = Settings.Hotkey;
        _applying = false;
    }

    partial void OnMaxResultsChanged(int value)
    {
        if (_applying) return;
        Settings.MaxResults = value;
        SettingsService.Instance.Save();
    }

    partial void OnClipboardEnabledChanged(bool value)
    {
        if (_applying) return;
        Settings.ClipboardEnabled = value;
        SettingsService.Instance.Save();
    }

    partial void OnClipboardToastChanged(bool value)
    {
        if (_applying) return;
        Settings.ClipboardToast = value;
        SettingsService.Instance.Save();
    }

    partial void OnClipboardLimitChanged(int value)
    {
        if (_applying) return;
        Settings.ClipboardLimit = value;
        // The store receives the new limit before the count is re-read, so the shown count matches
        // the store after the limit is applied.
        ClipboardStore.Instance.Limit = value;
        SettingsService.Instance.Save();
        ClipboardCount = ClipboardStore.Instance.Count;
    }

    partial void OnClipboardHotkeyChanged(string value)
    {
        if (_applying || string.IsNullOrWhiteSpace(value)) return;

        // This follows the same pattern as the main hotkey: register first, and save only on
        // success.
        if (HotkeyService.Instance.TryRegisterClipboard(value))
        {
            Settings.ClipboardHotkey = value;
            SettingsService.Instance.Save();
            HasClipboardHotkeyError = false;
            ClipboardHotkeyStatus = "Активна: " + value;
            return;
        }

        // Не получилось — возвращаем прежнюю комбинацию.
        var error = HotkeyService.Instance.ClipboardLastError ?? "Не удалось зарегистрировать комбинацию.";
        // The previously saved clipboard combination is registered again; the result of this call
        // is not checked.
        HotkeyService.Instance.TryRegisterClipboard(Settings.ClipboardHotkey);
        HasClipboardHotkeyError = true;
        ClipboardHotkeyStatus = error;
        // The flag stops this assignment from re-entering the handler.
        _applying = true;
        ClipboardHotkey = Settings.ClipboardHotkey;
        _applying = false;
    }
}
