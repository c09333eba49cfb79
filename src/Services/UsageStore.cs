/*
 * Tracks how many times each key was launched and when it was last used, and persists the figures
 * as indented JSON in the settings folder. Keys compare case-insensitively. Load reads the file
 * once. Record rewrites the whole file after each launch. Boost turns the figures into a ranking
 * score, and Recent lists keys by last use. All access goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Jalvotia.Services;

public sealed class UsageEntry
{
    public int Count { get; set; }
    public DateTime LastUsed { get; set; }
}

public sealed class UsageStore
{
    public static UsageStore Instance { get; } = new();

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    readonly object _gate = new();
    /// <summary>
    /// Load rebuilds this dictionary with the case-insensitive comparer, whatever comparer the
    /// deserialized one has.
    /// </summary>
    Dictionary<string, UsageEntry> _items = new(StringComparer.OrdinalIgnoreCase);
    bool _loaded;

    public string FilePath => Path.Combine(SettingsService.Instance.FolderPath, "usage.json");

    public void Load()
    {
        lock (_gate)
        {
            if (_loaded) return;
            // Set before reading, so a missing or unreadable file is never retried.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                var json = File.ReadAllText(FilePath);
                var file = JsonSerializer.Deserialize<UsageFile>(json, JsonOptions);
                if (file?.Items is not null)
                    _items = new Dictionary<string, UsageEntry>(file.Items, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // A corrupt file leaves the store empty. The next Record overwrites the file.
                _items = new Dictionary<string, UsageEntry>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    public void Record(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (_gate)
        {
            if (!_items.TryGetValue(key, out var e))
            {
                e = new UsageEntry();
                _items[key] = e;
            }
            e.Count++;
            // Stored in UTC. Boost converts to UTC again before comparing.
            e.LastUsed = DateTime.UtcNow;
            // Saves synchronously while the lock is held.
            SaveLocked();
        }
    }

    /// <summary>Ranking boost from usage count and recency.</summary>
    public int Boost(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return 0;
        lock (_gate)
        {
            if (!_items.TryGetValue(key, out var e)) return 0;

            // The count is capped at 12, so this part is at most 144. Example: 5 launches, the
            // last 2 days ago, gives 60 + 50 = 110.
            var countBoost = Math.Min(12, e.Count) * 12;
            // Clamped to 0, so a LastUsed in the future counts as today.
            var days = Math.Max(0d, (DateTime.UtcNow - e.LastUsed.ToUniversalTime()).TotalDays);
            int recencyBoost = days switch
            {
                <= 1 => 60,
                <= 3 => 50,
                <= 7 => 40,
                <= 14 => 28,
                <= 30 => 18,
                <= 90 => 8,
                _ => 0,
            };
            // The highest possible total is 144 + 60 = 204.
            return countBoost + recencyBoost;
        }
    }

    public IReadOnlyList<string> Recent(int limit)
    {
        lock (_gate)
        {
            return _items
                .Where(x => x.Value.Count > 0)
                .OrderByDescending(x => x.Value.LastUsed)
                .Select(x => x.Key)
                .Take(limit)
                .ToArray();
        }
    }

    /// <summary>
    /// Callers must already hold _gate. Write failures are swallowed, so the in-memory figures can
    /// drift from the file.
    /// </summary>
    void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(SettingsService.Instance.FolderPath);
            var file = new UsageFile { Items = _items };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(file, JsonOptions));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps the dictionary under an Items property in the JSON file.
    /// </summary>
    sealed class UsageFile
    {
        public Dictionary<string, UsageEntry> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
