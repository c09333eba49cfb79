/*
 * Reminders, kept in reminders.json in the settings folder with their due time in UTC. Dismissing a
 * reminder keeps it in the list but takes it off the due list. ReminderService checks the store
 * every few seconds and raises Due once for each reminder whose time has come.
 */
namespace Jalvotia.Services;

public sealed class ReminderEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Text { get; set; } = "";
    public DateTime DueAt { get; set; }
    public bool Dismissed { get; set; }

    public string DueText => DueAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string StateText => Dismissed ? "выполнено" : DueAt <= DateTime.UtcNow ? "пора" : "ожидает";
}

public sealed class ReminderStore
{
    public static ReminderStore Instance { get; } = new();

    readonly object _gate = new();
    List<ReminderEntry> _reminders = new();

    string FilePath => JsonFile.PathOf("reminders.json");

    public void Load()
    {
        lock (_gate) _reminders = JsonFile.Read<List<ReminderEntry>>(FilePath) ?? new();
    }

    /// <summary>Every reminder, soonest first.</summary>
    public IReadOnlyList<ReminderEntry> All()
    {
        lock (_gate) return _reminders.OrderBy(x => x.DueAt).ToList();
    }

    /// <summary>Reminders not dismissed whose time has come.</summary>
    public IReadOnlyList<ReminderEntry> Due(DateTime utcNow)
    {
        lock (_gate) return _reminders.Where(x => !x.Dismissed && x.DueAt <= utcNow).ToList();
    }

    public ReminderEntry Add(string text, DateTime localDue)
    {
        var reminder = new ReminderEntry { Text = text, DueAt = localDue.ToUniversalTime() };
        lock (_gate)
        {
            _reminders.Add(reminder);
            SaveLocked();
        }
        return reminder;
    }

    public void Update(ReminderEntry reminder)
    {
        lock (_gate) SaveLocked();
    }

    public void Dismiss(ReminderEntry reminder)
    {
        reminder.Dismissed = true;
        lock (_gate) SaveLocked();
    }

    public void Remove(ReminderEntry reminder)
    {
        lock (_gate)
        {
            _reminders.RemoveAll(x => x.Id == reminder.Id);
            SaveLocked();
        }
    }

    void SaveLocked() => JsonFile.Write(FilePath, _reminders);
}

public sealed class ReminderService : IDisposable
{
    public static ReminderService Instance { get; } = new();

    /// <summary>Id and due time of each reminder already raised, so an edited one is raised again.</summary>
    readonly HashSet<(string, DateTime)> _raised = new();
    Timer? _timer;

    /// <summary>Raised on a pool thread.</summary>
    public event Action<ReminderEntry>? Due;

    public void Start() => _timer ??= new Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));

    public void Check()
    {
        foreach (var reminder in ReminderStore.Instance.Due(DateTime.UtcNow))
        {
            bool added;
            lock (_raised) added = _raised.Add((reminder.Id, reminder.DueAt));
            if (added) Due?.Invoke(reminder);
        }
    }

    public void Dispose() => _timer?.Dispose();
}
