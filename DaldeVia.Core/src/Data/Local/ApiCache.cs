using System.Text.Json;

namespace DaldeVia.Core.Data.Local;

/// <summary>
/// Keyed response cache with a time-to-live. Each cell remembers when it was stored, so a
/// caller can drop only what has gone stale (<see cref="InvalidateOlderThan"/>). A cache
/// given a <c>disk</c> name mirrors its cells to %LOCALAPPDATA%\DaldeVia\cache\{disk}.json,
/// so its values survive an app restart.
/// </summary>
public sealed class ApiCache
{
    public static readonly TimeSpan TtlShort = TimeSpan.FromMinutes(5);

    /// <summary>
    /// These property names are the JSON keys on disk. Renaming them leaves old cache files
    /// unreadable, and Cells() treats that as a cold start.
    /// </summary>
    private sealed record Cell(JsonElement Value, DateTimeOffset StoredAt);

    private readonly TimeSpan _ttl;
    private readonly string? _diskPath;
    private readonly object _gate = new();
    private Dictionary<string, Cell>? _cells;

    public ApiCache(TimeSpan ttl, string? disk = null)
    {
        _ttl = ttl;
        if (disk is not null)
            _diskPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DaldeVia", "cache", disk + ".json");
    }

    /// <summary>The fresh cell under <paramref name="key"/>, else (or when forced) the
    /// factory's answer, which is then stored.</summary>
    public async Task<T> GetAsync<T>(string key, bool force, Func<Task<T>> factory)
    {
        if (!force)
        {
            lock (_gate)
            {
                // Cells read back from disk keep their first StoredAt, so a value fetched before a
                // restart is still judged by its real age. With TtlShort, a cell 4:59 old is
                // served and one 5:00 old is refetched.
                if (Cells().TryGetValue(key, out var cell) && DateTimeOffset.UtcNow - cell.StoredAt < _ttl)
                {
                    try { return cell.Value.Deserialize<T>()!; }
                    catch (JsonException) { /* a cell of another shape: refetch */ }
                }
            }
        }
        // The factory runs outside the lock. Two callers that miss at the same moment both fetch,
        // and the later Put wins.
        var value = await factory().ConfigureAwait(false);
        Put(key, value);
        return value;
    }

    public void Put<T>(string key, T value)
    {
        lock (_gate)
        {
            Cells()[key] = new Cell(JsonSerializer.SerializeToElement(value), DateTimeOffset.UtcNow);
            Persist();
        }
    }

    /// <summary>Drops every cell, in memory and on disk.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            Cells().Clear();
            Persist();
        }
    }

    /// <summary>Drops the cells stored more than <paramref name="age"/> ago and keeps the rest.</summary>
    public void InvalidateOlderThan(TimeSpan age)
    {
        lock (_gate)
        {
            var cells = Cells();
            var cutoff = DateTimeOffset.UtcNow - age;
            // The keys are copied first because removing from a Dictionary while enumerating it
            // throws. With an age of 10 minutes, a cell stored 15 minutes ago is dropped and one
            // stored 3 minutes ago stays.
            foreach (var key in cells.Where(c => c.Value.StoredAt < cutoff).Select(c => c.Key).ToList())
                cells.Remove(key);
            Persist();
        }
    }

    /// <summary>
    /// Reads the disk file on first use only. Every caller already holds _gate.
    /// </summary>
    private Dictionary<string, Cell> Cells()
    {
        if (_cells is not null) return _cells;
        _cells = new();
        try
        {
            if (_diskPath is not null && File.Exists(_diskPath))
                _cells = JsonSerializer.Deserialize<Dictionary<string, Cell>>(File.ReadAllText(_diskPath)) ?? new();
        }
        catch (Exception)
        {
            // A corrupt cache file is only a cold start.
        }
        return _cells;
    }

    private void Persist()
    {
        if (_diskPath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_diskPath)!);
            // Rewrites the whole file on every change.
            File.WriteAllText(_diskPath, JsonSerializer.Serialize(_cells));
        }
        catch (Exception)
        {
            // Best effort: the memory cells still serve this run.
        }
    }
}
