/*
 * Notes, kept in notes.json in the settings folder. A note's Text is observable, so the notes
 * window can edit it in place and save it once typing pauses. Search lists the most recently
 * changed notes first.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalvotia.Services;

public sealed partial class NoteEntry : ObservableObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Updated { get; set; } = DateTime.Now;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private string _text = "";

    /// <summary>The first non-empty line of the text.</summary>
    public string Title =>
        Text.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "Новая заметка";

    public string UpdatedText => Updated.ToString("dd.MM.yyyy HH:mm");
}

public sealed class NoteStore
{
    public static NoteStore Instance { get; } = new();

    readonly object _gate = new();
    List<NoteEntry> _notes = new();

    string FilePath => JsonFile.PathOf("notes.json");

    public void Load()
    {
        lock (_gate) _notes = JsonFile.Read<List<NoteEntry>>(FilePath) ?? new();
    }

    public NoteEntry Add(string text)
    {
        var note = new NoteEntry { Text = text };
        lock (_gate)
        {
            _notes.Add(note);
            SaveLocked();
        }
        return note;
    }

    /// <summary>Notes whose text holds the query, ignoring case; a blank query matches all.</summary>
    public IReadOnlyList<NoteEntry> Search(string query, int limit)
    {
        var q = query.Trim();
        lock (_gate)
        {
            return _notes
                .Where(x => q.Length == 0 || x.Text.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(x => x.Updated)
                .Take(limit)
                .ToList();
        }
    }

    public void Update(NoteEntry note)
    {
        note.Updated = DateTime.Now;
        lock (_gate) SaveLocked();
    }

    public void Remove(NoteEntry note)
    {
        lock (_gate)
        {
            _notes.RemoveAll(x => x.Id == note.Id);
            SaveLocked();
        }
    }

    void SaveLocked() => JsonFile.Write(FilePath, _notes);
}
