/*
 * Keeps an in-memory, case-insensitive map from full file path to its name and parent folder, and
 * answers fuzzy name searches over it. The map is filled either by LoadCache from a gzip JSON file
 * of paths or by Rebuild, which starts Build on a background task. Build attaches a watcher to
 * each root, walks the root, prunes vanished entries when it kept a cache, and writes the cache
 * back. Watcher events then add or remove single paths. _gate serializes cache loading, rebuild
 * setup and the watcher list, while the concurrent dictionary lets the build task and watcher
 * callbacks write without the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvotia.Search;

/// <summary>
/// Name is the last path segment; Directory is the parent path, or "" (or the root, during
/// enumeration) when there is none.
/// </summary>
public sealed record IndexedFile(string Path, string Name, string Directory);

/// <summary>
/// Whole-disk filename index. Built once in the background, then kept current via
/// FileSystemWatcher events — never rescanned per query.
/// </summary>
public sealed class FileIndex
{
    public static FileIndex Instance { get; } = new();

    /// <summary>
    /// Keyed by full path with OrdinalIgnoreCase, so two paths differing only in case share one
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IndexedFile> _files =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guarded by _gate; Rebuild disposes and clears all of these before starting a new build.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by LoadCache and cleared by Rebuild; together with _cacheRoots it decides whether
    /// Rebuild keeps the loaded entries.
    /// </summary>
    private bool _loadedFromCache;
    private string[] _cacheRoots = Array.Empty<string>();

    /// <summary>
    /// Checked only in Enumerate against the whole dictionary count, which includes entries kept
    /// from the cache; single files upserted by the watcher are not capped.
    /// </summary>
    private const int MaxFiles = 150_000;
    private const int MaxDepth = 8;

    /// <summary>
    /// Matched as whole path segments by IsSkipped, so "bin" skips "\bin\" but not "\binary\".
    /// </summary>
    private static readonly string[] SkippedFolders =
    {
        "node_modules", "bin", "obj", ".git", ".vs", ".nuget", ".idea", "packages",
        "AppData", "Windows", "Program Files", "Program Files (x86)",
        "$Recycle.Bin", "System Volume Information", "Temp",
    };

    public int Count => _files.Count;
    /// <summary>
    /// Set by Rebuild and reset only when a build finishes without being cancelled.
    /// </summary>
    public bool IsIndexing { get; private set; }
    /// <summary>
    /// Raised after a successful cache load and after an uncancelled build, but not for individual
    /// watcher changes.
    /// </summary>
    public event Action? Updated;

    /// <summary>Path of the compressed on-disk index cache.</summary>
    public string CachePath =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Jalvotia", "file-index.cache");

    /// <summary>
    /// Loads the previously saved index from disk so search covers the whole volume
    /// immediately on a warm start; background <see cref="Rebuild"/> then updates it in place.
    /// Returns false when no usable cache exists (first run or the root set changed).
    /// </summary>
    public bool LoadCache(IReadOnlyList<string> roots)
    {
        if (roots.Count == 0)
            return false;
        try
        {
            if (!System.IO.File.Exists(CachePath))
                return false;

            CachePayload? payload;
            using (var input = System.IO.File.OpenRead(CachePath))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                payload = JsonSerializer.Deserialize<CachePayload>(gzip);
            var files = payload?.Files;
            // The cache is rejected when it holds no paths or its roots differ from the requested
            // ones as a case-insensitive set.
            if (files == null || files.Count == 0 || !SameRoots(payload!.Roots, roots))
                return false;

            lock (_gate)
            {
                _files.Clear();
                foreach (var path in files)
                {
                    if (string.IsNullOrWhiteSpace(path))
                        continue;
                    var name = System.IO.Path.GetFileName(path);
                    if (name.Length == 0)
                        continue;
                    // Name and Directory are recomputed from each stored path, since the cache
                    // keeps only paths.
                    _files[path] = new IndexedFile(path, name, System.IO.Path.GetDirectoryName(path) ?? "");
                }
                _cacheRoots = roots.ToArray();
                _loadedFromCache = true;
            }

            // Attached outside the lock because TryAttachWatcher takes _gate itself.
            foreach (var root in roots)
            {
                if (Directory.Exists(root))
                    TryAttachWatcher(root);
            }

            Updated?.Invoke();
            return true;
        }
        catch
        {
            // Any read, decompression or JSON failure is reported as no usable cache.
            return false;
        }
    }

    public void Rebuild(IReadOnlyList<string> roots)
    {
        string[] snapshot;
        CancellationToken token;
        bool reuseCache;
        lock (_gate)
        {
            // The earlier build sees this cancellation and skips its IsIndexing reset and Updated
            // event, leaving those to the new build.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            foreach (var w in _watchers)
                w.Dispose();
            _watchers.Clear();
            snapshot = roots.ToArray();
            // For example, after LoadCache with "C:\" a Rebuild with "c:\" reuses the entries,
            // because SameRoots ignores case.
            reuseCache = _loadedFromCache && SameRoots(_cacheRoots, snapshot);
            if (!reuseCache)
            {
                _files.Clear();
                _cacheRoots = Array.Empty<string>();
            }
            // Cleared so a later Rebuild without a fresh LoadCache starts from an empty map.
            _loadedFromCache = false;
            IsIndexing = true;

            // Started inside the lock so the build cannot race the watcher disposal and map
            // clearing above.
            _ = Task.Run(() => Build(snapshot, token, reuseCache), token);
        }
    }

    /// <summary>
    /// Walks every configured root and adds live watchers first — so creations and
    /// deletions that race the initial enumeration are still caught — then prunes
    /// cache entries that no longer exist when reusing a warm cache.
    /// </summary>
    private void Build(IReadOnlyList<string> roots, CancellationToken token, bool pruneStale)
    {
        try
        {
            foreach (var root in roots)
            {
                if (token.IsCancellationRequested)
                    return;
                if (Directory.Exists(root))
                {
                    // The watcher goes on before the walk so changes made during enumeration are
                    // still applied.
                    TryAttachWatcher(root);
                    Enumerate(root, token);
                }
            }

            // Pruning is needed only for reused cache entries; a fresh build holds nothing but
            // paths it just enumerated.
            if (pruneStale && !token.IsCancellationRequested)
                PruneStale(token);

            if (!token.IsCancellationRequested)
                SaveCache(roots);
        }
        finally
        {
            // A cancelled build leaves IsIndexing true because a replacement build is already
            // running.
            if (!token.IsCancellationRequested)
            {
                IsIndexing = false;
                Updated?.Invoke();
            }
        }
    }

    private void Enumerate(string root, CancellationToken token)
    {
        // Inaccessible folders are passed over and hidden or system entries are left out.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MaxRecursionDepth = MaxDepth,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };
        try
        {
            // Skipped folders are still walked; only their files are left out. Any exception ends
            // this root silently and keeps the entries already added.
            foreach (var path in Directory.EnumerateFiles(root, "*", options))
            {
                if (token.IsCancellationRequested || _files.Count >= MaxFiles)
                    return;
                if (IsSkipped(path))
                    continue;
                var name = System.IO.Path.GetFileName(path);
                if (name.Length == 0)
                    continue;
                _files[path] = new IndexedFile(path, name, System.IO.Path.GetDirectoryName(path) ?? root);
            }
        }
        catch { }
    }

    private void PruneStale(CancellationToken token)
    {
        // Iterates a copy of the keys so entries can be removed during the loop.
        foreach (var path in _files.Keys.ToArray())
        {
            if (token.IsCancellationRequested)
                return;
            try
            {
                if (!File.Exists(path))
                    _files.TryRemove(path, out _);
            }
            catch { }
        }
    }

    /// <summary>
    /// The JSON shape of the cache: the root list it was built for and every indexed path.
    /// </summary>
    private sealed class CachePayload
    {
        public List<string> Roots { get; set; } = new();
        public List<string> Files { get; set; } = new();
    }

    private void SaveCache(IReadOnlyList<string> roots)
    {
        // Write failures are ignored, so the in-memory index stays usable without a cache file.
        try
        {
            var payload = new CachePayload
            {
                Roots = roots.ToList(),
                Files = _files.Keys.ToList(),
            };
            var dir = System.IO.Path.GetDirectoryName(CachePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The path list is stored as gzip-compressed JSON.
            using var output = File.Create(CachePath);
            // Fastest compression keeps the save short at the cost of a larger file.
            using var gzip = new GZipStream(output, CompressionLevel.Fastest);
            JsonSerializer.Serialize(gzip, payload);
        }
        catch { }
    }

    private static bool SameRoots(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        if (left.Count != right.Count)
            return false;
        var set = new HashSet<string>(left, StringComparer.OrdinalIgnoreCase);
        return right.All(r => set.Contains(r));
    }

    private static bool IsSkipped(string path)
    {
        foreach (var segment in SkippedFolders)
        {
            if (path.Contains(
                    System.IO.Path.DirectorySeparatorChar + segment + System.IO.Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private void TryAttachWatcher(string root)
    {
        try
        {
            // The path named by each event is added or removed, with the files under it when it is
            // a folder, and handlers write to the dictionary without taking _gate.
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                InternalBufferSize = 32 * 1024,
                EnableRaisingEvents = true,
            };
            watcher.Created += (_, e) => Upsert(e.FullPath);
            watcher.Deleted += (_, e) => RemoveUnder(e.FullPath);
            watcher.Renamed += (_, e) =>
            {
                RemoveUnder(e.OldFullPath);
                Upsert(e.FullPath);
            };
            lock (_gate)
            {
                _watchers.Add(watcher);
            }
        }
        catch { }
    }

    private void RemoveUnder(string path)
    {
        // An indexed path is a file, so only other paths can be folders with entries under them.
        if (_files.TryRemove(path, out var _))
            return;
        var folder = path + System.IO.Path.DirectorySeparatorChar;
        foreach (var key in _files.Keys)
        {
            if (key.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                _files.TryRemove(key, out var _);
        }
    }

    private void Upsert(string path)
    {
        try
        {
            // A directory that arrives is walked for its files; paths already gone are not added.
            if (Directory.Exists(path))
                Enumerate(path, CancellationToken.None);
            if (!File.Exists(path) || IsSkipped(path))
                return;
            var name = System.IO.Path.GetFileName(path);
            if (name.Length == 0)
                return;
            _files[path] = new IndexedFile(path, name, System.IO.Path.GetDirectoryName(path) ?? "");
        }
        catch { }
    }

    /// <summary>
    /// Scores every indexed file on each call, so the cost grows with Count.
    /// </summary>
    public IReadOnlyList<IndexedFile> Search(string query, int limit)
    {
        var scored = new List<(int Score, IndexedFile File)>(256);
        foreach (var f in _files.Values)
        {
            var score = Fuzzy.MatchTitle(f.Name, query);
            // A name score of exactly 0 falls back to a case-insensitive substring test on the
            // folder, worth a fixed 220; any score at or below 0 is then dropped.
            if (score == 0 && f.Directory.Contains(query, StringComparison.OrdinalIgnoreCase))
                score = 220;
            if (score <= 0)
                continue;
            scored.Add((score, f));
        }
        // Highest score first, with shorter names winning ties, then cut to limit results.
        return scored
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.File.Name.Length)
            .Take(limit)
            .Select(x => x.File)
            .ToList();
    }
}
