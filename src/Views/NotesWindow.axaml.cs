/*
 * The notes and reminders window. Open picks the section and, when given, the note or reminder
 * to select; pending note edits are saved when the window closes. The reminder buttons open the
 * reminder dialog, which refreshes this window through App when it saves.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalvotia.Services;
using Jalvotia.ViewModels;

namespace Jalvotia.Views;

public partial class NotesWindow : Window
{
    private readonly NotesViewModel _viewModel = new();

    public NotesWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        Closing += (_, _) => _viewModel.SaveSelectedNote();
    }

    public void Open(bool reminders, NoteEntry? note, ReminderEntry? reminder)
    {
        _viewModel.Query = "";
        _viewModel.IsNotesSection = !reminders;
        _viewModel.Reload();
        if (note is not null)
            _viewModel.SelectedNote = _viewModel.Notes.FirstOrDefault(x => x.Id == note.Id) ?? _viewModel.SelectedNote;
        if (reminder is not null)
            _viewModel.SelectedReminder = _viewModel.Reminders.FirstOrDefault(x => x.Id == reminder.Id) ?? _viewModel.SelectedReminder;
        if (!reminders) NoteText.Focus();
    }

    public void RefreshReminders() => _viewModel.ReloadReminders();

    private void OnNotesClick(object? sender, RoutedEventArgs e) => _viewModel.IsNotesSection = true;

    private void OnRemindersClick(object? sender, RoutedEventArgs e) => _viewModel.IsNotesSection = false;

    private void OnNewReminderClick(object? sender, RoutedEventArgs e) => App.ShowReminderEditor();

    private void OnEditReminderClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedReminder is { } reminder) App.ShowReminderEditor(null, reminder);
    }
}
