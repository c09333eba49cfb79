/*
 * Starts the launcher and gives the rest of the program static entry points for opening its
 * windows. Startup loads settings and the stores, applies the theme, and starts the clipboard
 * watcher, hotkeys, reminder service and file index. It then shows either onboarding or the search
 * window. Most public Show and Create methods check whether they are on the UI thread and, if not,
 * post themselves there and return. Window references live in static fields and are reused between
 * calls. Due reminders pass through a queue and are shown one at a time in a single alert window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Jalvotia.Search;
using Jalvotia.Services;
using Jalvotia.ViewModels;
using Jalvotia.Views;
using System;
using System.Collections.Generic;

namespace Jalvotia;

public partial class App : Application
{
    // Reminders appear one at a time; when several are due at once they wait
    // here (see ShowNextReminder).
    private static readonly Queue<ReminderEntry> ReminderQueue = new();

    /// <summary>
    /// The settings, clipboard and notes fields are set back to null when their window closes, so
    /// the next call builds a new window. The search, toast and alert fields are kept once created.
    /// </summary>
    private static SearchWindow? _searchWindow;
    private static SettingsWindow? _settingsWindow;
    private static ClipboardWindow? _clipboardWindow;
    private static ClipboardToastWindow? _clipboardToast;
    private static ClipboardWatcher? _clipboardWatcher;
    private static NotesWindow? _notesWindow;
    private static ReminderAlertWindow? _reminderAlert;

    /// <summary>
    /// Stays null during first-run onboarding until the user finishes it.
    /// </summary>
    public static SearchWindow? SearchWindowInstance => _searchWindow;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Settings load first because the clipboard limit, theme, hotkeys and file roots below all
        // read from Current.
        var settingsService = SettingsService.Instance;
        settingsService.Load();
        UsageStore.Instance.Load();
        ClipboardStore.Instance.Load();
        ClipboardStore.Instance.Limit = settingsService.Current.ClipboardLimit;
        NoteStore.Instance.Load();
        ReminderStore.Instance.Load();
        ThemeManager.Instance.ApplyFromSettings();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Hiding every window does not end the process; only the explicit Shutdown call, as
            // the tray Exit item uses, does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Disposes the three services started below; the watcher is null-checked because it is
            // assigned only after this handler is attached.
            desktop.Exit += (_, _) =>
            {
                HotkeyService.Instance.Dispose();
                _clipboardWatcher?.Dispose();
                ReminderService.Instance.Dispose();
            };

            _clipboardWatcher = new ClipboardWatcher();
            _clipboardWatcher.TextCopied += OnClipboardText;
            _clipboardWatcher.Start();

            // Both conditions must hold, so a first run whose settings already record completed
            // onboarding goes straight to search.
            bool firstLaunch =
                settingsService.IsFirstRun && !settingsService.Current.OnboardingCompleted;

            if (firstLaunch)
            {
                // Declared before assignment so the lambda can capture the variable and hide its
                // own window. The ??= on the next lines reuses a search window if one already
                // exists.
                OnboardingWindow? onboarding = null;
                onboarding = new OnboardingWindow(() =>
                {
                    onboarding?.Hide();
                    _searchWindow ??= new SearchWindow();
                    desktop.MainWindow = _searchWindow;
                    _searchWindow.PrepareForOpen();
                    _searchWindow.Show();
                    _searchWindow.Activate();
                });
                desktop.MainWindow = onboarding;
                onboarding.Show();
                onboarding.Activate();
            }
            else
            {
                _searchWindow = new SearchWindow();
                desktop.MainWindow = _searchWindow;
                _searchWindow.Show();
                _searchWindow.Activate();
            }

            // Handlers post to the UI thread because ToggleSearch and ToggleClipboard do no thread
            // check of their own.
            HotkeyService.Instance.Pressed += () => Dispatcher.UIThread.Post(ToggleSearch);
            // The result is not checked, so startup carries on whatever it returns.
            HotkeyService.Instance.TryRegister(settingsService.Current.Hotkey);

            HotkeyService.Instance.ClipboardPressed +=
                () => Dispatcher.UIThread.Post(ToggleClipboard);
            HotkeyService.Instance.TryRegisterClipboard(
                settingsService.Current.ClipboardHotkey);

            // Posting keeps every touch of the unlocked ReminderQueue on the UI thread.
            ReminderService.Instance.Due += reminder => Dispatcher.UIThread.Post(
                () => EnqueueReminder(reminder));
            ReminderService.Instance.Start();

            // The cached index is loaded before Rebuild runs over the same roots.
            FileIndex.Instance.LoadCache(settingsService.Current.FileRoots);
            FileIndex.Instance.Rebuild(settingsService.Current.FileRoots);

            SearchEngine.Instance.WarmUp();
        }

        base.OnFrameworkInitializationCompleted();
    }

    public static void ShowSearch()
    {
        // When called from another thread, the method re-posts itself and returns, so the body
        // runs only on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ShowSearch);
            return;
        }

        // Null during onboarding, so the tray's open-search item does nothing until onboarding
        // completes.
        if (_searchWindow is null) return;

        // Only one of the two palette windows is ever up; the old palette would
        // otherwise stay open behind the freshly shown one.
        _clipboardWindow?.Hide();

        _searchWindow.PrepareForOpen();
        _searchWindow.Show();
        _searchWindow.Activate();
    }

    public static void ToggleSearch()
    {
        if (_searchWindow is null) return;

        if (_searchWindow.IsVisible) _searchWindow.Hide();
        else ShowSearch();
    }

    public static void HideSearch() => _searchWindow?.Hide();

    public static void ShowSettings()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ShowSettings);
            return;
        }

        // A rebuilt window also gets a fresh view model, because the Closed handler clears the
        // field.
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow { DataContext = new SettingsWindowViewModel() };
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }

        _clipboardWindow?.Hide();
        HideSearch();
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    public static void ShowClipboard()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ShowClipboard);
            return;
        }

        // Called first, before this app's windows are hidden or shown.
        ClipboardPaster.RememberForeground();
        HideSearch();

        if (_clipboardWindow is null)
        {
            _clipboardWindow = new ClipboardWindow();
            _clipboardWindow.Closed += (_, _) => _clipboardWindow = null;
        }

        _clipboardWindow.PrepareForOpen();
        _clipboardWindow.Show();
        _clipboardWindow.Activate();
    }

    public static void ToggleClipboard()
    {
        // Only a window that exists and is visible gets hidden; null or hidden falls through to
        // ShowClipboard, which creates the window if needed.
        if (_clipboardWindow is { IsVisible: true }) _clipboardWindow.Hide();
        else ShowClipboard();
    }

    private static void OnClipboardText(string text)
    {
        AppSettings settings = SettingsService.Instance.Current;
        // With the clipboard feature off, copied text is neither stored nor toasted.
        if (!settings.ClipboardEnabled) return;

        ClipboardEntry? entry = ClipboardStore.Instance.Add(text);
        // A null result means the store added nothing, so no toast appears. With toasts off, the
        // entry is still stored.
        if (entry is null || !settings.ClipboardToast) return;

        // No toast while one of our own windows is in the foreground.
        if (ClipboardPaster.IsForegroundOurProcess()) return;

        _clipboardToast ??= new ClipboardToastWindow();
        _clipboardToast.ShowEntry(entry);
    }

    /// <summary>
    /// These four overloads differ only in the reminders flag and which single entry, if any, they
    /// pass to Open.
    /// </summary>
    public static void ShowNotes() => ShowNotesCore(false, null, null);
    public static void ShowNote(NoteEntry note) => ShowNotesCore(false, note, null);
    public static void ShowReminders() => ShowNotesCore(true, null, null);
    public static void ShowReminders(ReminderEntry reminder) => ShowNotesCore(true, null, reminder);

    private static void ShowNotesCore(bool reminders, NoteEntry? note, ReminderEntry? reminder)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The lambda captures the arguments so the re-posted call keeps them.
            Dispatcher.UIThread.Post(() => ShowNotesCore(reminders, note, reminder));
            return;
        }

        HideSearch();

        if (_notesWindow is null)
        {
            _notesWindow = new NotesWindow();
            _notesWindow.Closed += (_, _) => _notesWindow = null;
        }

        _notesWindow.Open(reminders, note, reminder);
        _notesWindow.Show();
        _notesWindow.Activate();
    }

    public static void CreateNote(string text)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => CreateNote(text));
            return;
        }

        // The note is stored at once. Opening it is queued at Background priority, so it runs
        // after other pending dispatcher work.
        var note = NoteStore.Instance.Add(text);
        Dispatcher.UIThread.Post(() => ShowNote(note), DispatcherPriority.Background);
    }

    public static void CreateReminder(string text)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => CreateReminder(text));
            return;
        }

        // Nothing is stored here; the text only pre-fills the editor, which is opened at
        // Background priority.
        Dispatcher.UIThread.Post(() => ShowReminderEditor(text), DispatcherPriority.Background);
    }

    public static void ShowReminderEditor(string? text = null, ReminderEntry? existing = null)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ShowReminderEditor(text, existing));
            return;
        }

        HideSearch();
        // A new dialog is built on each call and no field keeps it. Saving refreshes the notes
        // window only if one is open.
        var dialog = new ReminderDialog(text, existing);
        dialog.Saved += _ => _notesWindow?.RefreshReminders();
        dialog.Show();
        dialog.Activate();
    }

    private static void EnqueueReminder(ReminderEntry reminder)
    {
        ReminderQueue.Enqueue(reminder);
        // If an alert is already visible, the reminder just waits in the queue.
        ShowNextReminder();
    }

    private static void ShowNextReminder()
    {
        // The Handled event calls this again, so the queue drains one alert at a time.
        if (_reminderAlert is { IsVisible: true } || ReminderQueue.Count == 0) return;

        ReminderEntry reminder = ReminderQueue.Dequeue();
        // Dismissed entries are skipped by recursing. For example, with a queue of [A (dismissed),
        // B], A is dropped and B is shown.
        if (reminder.Dismissed) { ShowNextReminder(); return; }

        // Created once, so Handled is subscribed only once.
        if (_reminderAlert is null)
        {
            _reminderAlert = new ReminderAlertWindow();
            _reminderAlert.Handled += (_, _) => ShowNextReminder();
        }
        _reminderAlert.ShowReminder(reminder);
    }

    /// <summary>
    /// Puts text on the system clipboard through the search window's top level,
    /// on the UI thread.
    /// </summary>
    public static void CopyText(string text)
    {
        // Relies on the search window's top level. If the window or its Clipboard is null, nothing
        // is copied.
        async void SetClipboard()
        {
            try
            {
                if (_searchWindow is not { } window) return;
                IClipboard? clipboard = window.Clipboard;
                if (clipboard is null) return;
                await clipboard.SetTextAsync(text);
            }
            catch
            {
            }
        }

        if (Dispatcher.UIThread.CheckAccess()) SetClipboard();
        else Dispatcher.UIThread.Post(SetClipboard);
    }

    public static void Shutdown()
    {
        // Raises the desktop Exit event, which disposes the services attached at startup.
        if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    /// <summary>
    /// The tray menu in App.axaml wires these handlers by name through its Click attributes.
    /// </summary>
    private void OnTraySearch(object? sender, EventArgs e) => ShowSearch();

    private void OnTraySettings(object? sender, EventArgs e) => ShowSettings();

    private void OnTrayExit(object? sender, EventArgs e) => Shutdown();
}
