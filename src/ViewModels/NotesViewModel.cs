/*
 * Backs a two-section panel of notes and reminders, each list filled from its store and keeping
 * its selection across reloads by Id. The selected note is edited in place: its Text changes mark
 * it dirty and restart a timer, so the store is written once typing pauses or when the selection
 * moves away. Changing the query or switching sections reloads the affected list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvotia.Services;

namespace Jalvotia.ViewModels;

public partial class NotesViewModel : ViewModelBase
{
    /// <summary>
    /// Autosave debounce: each Text change restarts it, so a save happens 700 ms after the last
    /// keystroke rather than on every one.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    /// <summary>
    /// The note whose PropertyChanged is subscribed, kept apart from SelectedNote because by the
    /// time the change hook runs, SelectedNote already holds the new value.
    /// </summary>
    private NoteEntry? _observed;
    /// <summary>
    /// Set by a Text change and cleared by Flush, so a flush without edits writes nothing.
    /// </summary>
    private bool _dirty;

    public NotesViewModel()
    {
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveSelectedNote(); };
        Reload();
    }

    public Geometry DocumentIcon { get; } = Geometry.Parse(
        "M6,2H14L20,8V20A2,2 0 0,1 18,22H6C4.89,22 4,21.1 4,20V4C4,2.89 4.89,2 6,2M13,3.5V9H18.5L13,3.5M8,11V13H16V11H8M8,15V17H16V15H8Z");
    public Geometry CloseIcon { get; } = Geometry.Parse(
        "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z");
    public ObservableCollection<NoteEntry> Notes { get; } = new();
    public ObservableCollection<ReminderEntry> Reminders { get; } = new();

    [ObservableProperty] private NoteEntry? _selectedNote;
    [ObservableProperty] private ReminderEntry? _selectedReminder;
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private bool _isNotesSection = true;

    public bool IsRemindersSection => !IsNotesSection;
    public bool HasNotes => Notes.Count > 0;
    public bool HasReminders => Reminders.Count > 0;
    public bool HasSelectedNote => SelectedNote is not null;
    public bool HasSelectedReminder => SelectedReminder is not null;

    public string NotesEmptyText => Query.Trim().Length > 0 ? "Ничего не найдено" : "Заметок пока нет — создайте первую";
    public string NotesTitleText => $"Заметки · {Notes.Count}";
    public string RemindersTitleText => $"Напоминания · {Reminders.Count}";

    public void Reload()
    {
        ReloadNotes();
        ReloadReminders();
    }

    public void ReloadNotes()
    {
        // Entries are matched by Id after the rebuild; if the previous note is not among the
        // results, or none was selected, the first result is taken, or null when the list is
        // empty.
        var selectedId = SelectedNote?.Id;
        Notes.Clear();
        foreach (var note in NoteStore.Instance.Search(Query, 300))
            Notes.Add(note);
        SelectedNote = selectedId is null
            ? Notes.FirstOrDefault()
            : Notes.FirstOrDefault(x => x.Id == selectedId) ?? Notes.FirstOrDefault();
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(NotesEmptyText));
        OnPropertyChanged(nameof(NotesTitleText));
    }

    public void ReloadReminders()
    {
        var selectedId = SelectedReminder?.Id;
        Reminders.Clear();
        foreach (var reminder in ReminderStore.Instance.All())
            Reminders.Add(reminder);
        SelectedReminder = selectedId is null
            ? Reminders.FirstOrDefault()
            : Reminders.FirstOrDefault(x => x.Id == selectedId) ?? Reminders.FirstOrDefault();
        OnPropertyChanged(nameof(HasReminders));
        OnPropertyChanged(nameof(RemindersTitleText));
    }

    public void SaveSelectedNote() => Flush(SelectedNote);

    private void Flush(NoteEntry? note)
    {
        _saveTimer.Stop();
        if (!_dirty) return;
        _dirty = false;
        if (note is not null) NoteStore.Instance.Update(note);
    }

    partial void OnSelectedNoteChanged(NoteEntry? value)
    {
        // Pending edits go to the note that was edited before it is unhooked; Flush(SelectedNote)
        // here would write the newly selected note instead.
        Flush(_observed);
        if (_observed is not null) _observed.PropertyChanged -= OnNotePropertyChanged;
        _observed = value;
        if (value is not null) value.PropertyChanged += OnNotePropertyChanged;
        OnPropertyChanged(nameof(HasSelectedNote));
    }

    partial void OnSelectedReminderChanged(ReminderEntry? value) => OnPropertyChanged(nameof(HasSelectedReminder));
    partial void OnQueryChanged(string value) => ReloadNotes();
    partial void OnIsNotesSectionChanged(bool value)
    {
        OnPropertyChanged(nameof(IsRemindersSection));
        if (value) ReloadNotes(); else ReloadReminders();
    }

    [RelayCommand]
    public void NewNote()
    {
        var note = NoteStore.Instance.Add("");
        // Clearing the query reloads only if it was non-empty, so the explicit reload below
        // rebuilds the list in either case before the new note is looked up by Id.
        Query = "";
        ReloadNotes();
        SelectedNote = Notes.FirstOrDefault(x => x.Id == note.Id);
    }

    [RelayCommand]
    private void DeleteNote()
    {
        if (SelectedNote is not { } note) return;
        NoteStore.Instance.Remove(note);
        // The index is read before removal so the neighbour takes the same slot; e.g. deleting the
        // last of five notes (index 4) leaves four and selects index Min(4, 3) = 3.
        var index = Notes.IndexOf(note);
        Notes.Remove(note);
        SelectedNote = Notes.Count == 0 ? null : Notes[Math.Min(index, Notes.Count - 1)];
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(NotesEmptyText));
        OnPropertyChanged(nameof(NotesTitleText));
    }

    [RelayCommand]
    private void DismissReminder()
    {
        if (SelectedReminder is not { } reminder) return;
        // Only the store is told and the title refreshed; the entry stays in Reminders.
        ReminderStore.Instance.Dismiss(reminder);
        OnPropertyChanged(nameof(RemindersTitleText));
    }

    [RelayCommand]
    private void DeleteReminder()
    {
        if (SelectedReminder is not { } reminder) return;
        ReminderStore.Instance.Remove(reminder);
        var index = Reminders.IndexOf(reminder);
        Reminders.Remove(reminder);
        SelectedReminder = Reminders.Count == 0 ? null : Reminders[Math.Min(index, Reminders.Count - 1)];
        OnPropertyChanged(nameof(HasReminders));
        OnPropertyChanged(nameof(RemindersTitleText));
    }

    private void OnNotePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Text edits count; Stop then Start restarts the full interval from this keystroke.
        if (e.PropertyName != nameof(NoteEntry.Text)) return;
        _dirty = true;
        _saveTimer.Stop();
        _saveTimer.Start();
    }
}
