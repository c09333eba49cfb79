/*
 * The clipboard history: copied texts, newest first, kept in clipboard.json in the settings folder.
 * Adding a text that is already stored moves that entry to the top; the list is trimmed to Limit.
 * Every change is written at once. All access goes through one lock, because the watcher adds from
 * the UI thread while the palette searches from its own.
 */
namespace Jalvotia.Services;

public sealed class ClipboardEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Text { get; set; } = "";
    public DateTime CopiedAt { get; set; } = DateTime.Now;
    public bool Pasted { get; set; }

    public string Key => "clipboard:" + Id;

    /// <summary>The first non-empty line, cut to 120 characters.</summary>
    public string Headline
    {
        get
        {
            var line = Text.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "";
            return line.Length > 120 ? line[..120] + "…" : line;
        }
    }

    public string Meta => $"{Text.Length:N0} симв. · {CopiedAt:dd.MM HH:mm}";
}

public sealed class ClipboardStore
{
    public static ClipboardStore Instance { get; } = new();

    readonly object _gate = new();
    List<ClipboardEntry> _entries = new();
    int _limit = 200;

    string FilePath => JsonFile.PathOf("clipboard.json");

    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    /// <summary>Setting a smaller limit drops the oldest entries at once.</summary>
    public int Limit
    {
        get => _limit;
        set
        {
            lock (_gate)
            {
                _limit = Math.Max(1, value);
                if (_entries.Count > _limit) SaveLocked();
            }
        }
    }

    public void Load()
    {
        lock (_gate) _entries = JsonFile.Read<List<ClipboardEntry>>(FilePath) ?? new();
    }

    /// <summary>
    /// Returns the entry now on top, or null when nothing changed: blank text, or the same text
    /// already on top.
    /// </summary>
    public ClipboardEntry? Add(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        lock (_gate)
        {
            if (_entries.Count > 0 && _entries[0].Text == text) return null;
            var entry = _entries.Find(x => x.Text == text) ?? new ClipboardEntry { Text = text };
            _entries.Remove(entry);
            entry.CopiedAt = DateTime.Now;
            entry.Pasted = false;
            _entries.Insert(0, entry);
            SaveLocked();
            return entry;
        }
    }

    /// <summary>Entries whose text holds the query, ignoring case; a blank query matches all.</summary>
    public IReadOnlyList<ClipboardEntry> Search(string query, int limit)
    {
        var q = query.Trim();
        lock (_gate)
        {
            return _entries
                .Where(x => q.Length == 0 || x.Text.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .Take(limit)
                .ToList();
        }
    }

    public ClipboardEntry? LatestUnpasted()
    {
        lock (_gate) return _entries.FirstOrDefault(x => !x.Pasted);
    }

    /// <summary>A copied entry goes back to the top of the history.</summary>
    public void MarkUsed(ClipboardEntry entry)
    {
        lock (_gate)
        {
            if (!_entries.Remove(entry)) return;
            entry.CopiedAt = DateTime.Now;
            _entries.Insert(0, entry);
            SaveLocked();
        }
    }

    /// <summary>Like MarkUsed, and the palette stops offering it as the latest copy.</summary>
    public void MarkPasted(ClipboardEntry entry)
    {
        entry.Pasted = true;
        MarkUsed(entry);
    }

    public void Remove(ClipboardEntry entry)
    {
        lock (_gate)
        {
            if (_entries.Remove(entry)) SaveLocked();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            SaveLocked();
        }
    }

    void SaveLocked()
    {
        if (_entries.Count > _limit) _entries.RemoveRange(_limit, _entries.Count - _limit);
        JsonFile.Write(FilePath, _entries);
    }
}
