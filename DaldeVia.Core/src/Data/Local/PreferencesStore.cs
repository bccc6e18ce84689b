/*
 * Small key/value preferences store backed by one JSON file in local app data, shared as a lazily
 * created singleton. The file is read once into a dictionary of JsonElement values, and later
 * reads are served from that in-memory copy. Each write or removal updates the dictionary and
 * rewrites the whole file. Every access to the cache goes through the single-slot _gate semaphore.
 * Typed public accessors sit on top of generic Get/Set/Remove helpers that fall back to defaults
 * or null on missing or mistyped values. Read and write errors are swallowed instead of being
 * thrown.
 */
using System.Text.Json;

namespace DaldeVia.Core.Data.Local;

/// <summary>
/// Small key->JSON value store at %LOCALAPPDATA%\DaldeVia\prefs.json. Mirrors the original app's
/// SharedPreferences usage. All reads/writes are serialized through a gate and cache in memory.
/// </summary>
public sealed class PreferencesStore
{
    /// <summary>
    /// Lazy creates the one instance on first use of Instance, and the constructor creates the
    /// folder at that point.
    /// </summary>
    private static readonly Lazy<PreferencesStore> _instance = new(() => new PreferencesStore());
    public static PreferencesStore Instance => _instance.Value;

    private const string FolderName = "DaldeVia";
    private const string FileName = "prefs.json";

    /// <summary>
    /// These strings are the property names stored in the JSON file, so renaming one leaves the old
    /// stored value unreachable.
    /// </summary>
    private const string KeySeenIntro = "hasSeenIntro";
    private const string KeyManualEmail = "manualAccountEmail";
    private const string KeyOpenSessionId = "openSessionId";
    private const string KeyUpdateSnoozedVersion = "updateSnoozedVersion";
    private const string KeyUpdateSnoozedUntil = "updateSnoozedUntil";
    private const string KeyDeviceUuid = "deviceUuid";
    private const string KeyLastServerId = "lastServerId";
    private const string KeyLastProtocol = "lastProtocol";
    private const string KeySuccessfulConnections = "successfulConnections";
    private const string KeyFirstSeenAt = "firstSeenAt";
    private const string KeyLastReviewRequestAt = "lastReviewRequestAt";
    private const string KeyLastNotifiedId = "lastNotifiedNotificationId";

    private readonly string _filePath;
    /// <summary>
    /// SemaphoreSlim is used instead of lock because the guarded sections await file I/O.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A separate gate is needed because DeviceUuidAsync calls Get and Set, which each take _gate,
    /// and SemaphoreSlim is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim _deviceUuidGate = new(1, 1);
    /// <summary>
    /// Null until the first LoadAsync and never reset afterwards, so changes made to the file by
    /// anything else are not seen.
    /// </summary>
    private Dictionary<string, JsonElement>? _cache;

    private PreferencesStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, FileName);
    }

    // --- Forced intro before the first sign-in (default false) ---
    public Task<bool> HasSeenIntroAsync() => GetAsync(KeySeenIntro, false);
    public Task SetHasSeenIntroAsync(bool value) => SetAsync(KeySeenIntro, value);

    // --- Manual account sign-in (remember the last confirmed search) ---
    public Task<string?> ManualAccountEmailAsync() => GetNullableStringAsync(KeyManualEmail);
    /// <summary>
    /// Null removes the key instead of storing a JSON null, so a later read returns null because
    /// the key is absent.
    /// </summary>
    public Task SetManualAccountEmailAsync(string? email) =>
        email is null ? RemoveAsync(KeyManualEmail) : SetAsync(KeyManualEmail, email);

    // --- Optional-update snooze (per version, with expiry) ---
    public Task<string?> UpdateSnoozedVersionAsync() => GetNullableStringAsync(KeyUpdateSnoozedVersion);
    public Task<long?> UpdateSnoozedUntilAsync() => GetNullableLongAsync(KeyUpdateSnoozedUntil);
    /// <summary>
    /// Two separate writes, each taking the gate and rewriting the file; the version and the expiry
    /// are not stored as one step. The expiry is kept as Unix milliseconds.
    /// </summary>
    public async Task SnoozeUpdateAsync(string version, DateTimeOffset until)
    {
        await SetAsync(KeyUpdateSnoozedVersion, version).ConfigureAwait(false);
        await SetAsync(KeyUpdateSnoozedUntil, until.ToUnixTimeMilliseconds()).ConfigureAwait(false);
    }

    // --- Persisted open session id ---
    public Task<string?> OpenSessionIdAsync() => GetNullableStringAsync(KeyOpenSessionId);
    public Task SetOpenSessionIdAsync(string? sessionId) =>
        sessionId is null ? RemoveAsync(KeyOpenSessionId) : SetAsync(KeyOpenSessionId, sessionId);

    // --- Last connection (auto-connect on launch) ---
    public Task<int?> LastServerIdAsync() => GetNullableIntAsync(KeyLastServerId);
    public Task<string?> LastProtocolAsync() => GetNullableStringAsync(KeyLastProtocol);
    public async Task SetLastConnectionAsync(int serverId, string protocol)
    {
        // Same two-write pattern as the snooze: the server id is stored first, then the protocol.
        await SetAsync(KeyLastServerId, serverId).ConfigureAwait(false);
        await SetAsync(KeyLastProtocol, protocol).ConfigureAwait(false);
    }

    // --- Stable device UUID (generated once, persisted) ---
    public async Task<string> DeviceUuidAsync()
    {
        // One caller at a time from check to set, so concurrent first callers share one id.
        await _deviceUuidGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var existing = await GetNullableStringAsync(KeyDeviceUuid).ConfigureAwait(false);
            // Once a UUID is stored it is returned unchanged on every later call.
            if (existing is not null) return existing;
            var generated = Guid.NewGuid().ToString();
            await SetAsync(KeyDeviceUuid, generated).ConfigureAwait(false);
            return generated;
        }
        finally { _deviceUuidGate.Release(); }
    }

    // --- Rating-prompt counters ---
    public Task<int> SuccessfulConnectionsAsync() => GetAsync(KeySuccessfulConnections, 0);
    public async Task IncrementSuccessfulConnectionsAsync()
    {
        // A missing counter reads as 0, so the first increment stores 1.
        var current = await SuccessfulConnectionsAsync().ConfigureAwait(false);
        await SetAsync(KeySuccessfulConnections, current + 1).ConfigureAwait(false);
    }
    public async Task<long> FirstSeenAtAsync()
    {
        // The first call stamps the current UTC time in milliseconds and persists it, and later
        // calls return that stored value.
        var existing = await GetNullableLongAsync(KeyFirstSeenAt).ConfigureAwait(false);
        if (existing is not null) return existing.Value;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await SetAsync(KeyFirstSeenAt, now).ConfigureAwait(false);
        return now;
    }
    public async Task<long> LastReviewRequestAtAsync() =>
        (await GetNullableLongAsync(KeyLastReviewRequestAt).ConfigureAwait(false)) ?? 0L;
    public Task SetLastReviewRequestAtAsync(long millis) => SetAsync(KeyLastReviewRequestAt, millis);

    // --- In-app notifications watermark ---
    public Task<int> LastNotifiedIdAsync() => GetAsync(KeyLastNotifiedId, 0);
    public Task SetLastNotifiedIdAsync(int id) => SetAsync(KeyLastNotifiedId, id);

    // ---------------------------------------------------------------------

    private async Task<Dictionary<string, JsonElement>> LoadAsync()
    {
        // Callers already hold _gate, so the cache is filled at most once.
        if (_cache is not null) return _cache;
        try
        {
            if (File.Exists(_filePath))
            {
                var json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
                // A file that contains the JSON literal null deserializes to null and becomes an
                // empty map.
                _cache = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? new();
            }
            else
            {
                _cache = new();
            }
        }
        catch (Exception)
        {
            // An unreadable or malformed file yields an empty map, and the next SetAsync
            // overwrites the file with that map.
            _cache = new();
        }
        return _cache;
    }

    private async Task PersistAsync()
    {
        try
        {
            // Serializes the whole dictionary, so each persist rewrites every key.
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(_filePath, json).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private async Task<T> GetAsync<T>(string key, T fallback)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var cache = await LoadAsync().ConfigureAwait(false);
            if (!cache.TryGetValue(key, out var value)) return fallback;
            try
            {
                // A value of the wrong shape, such as a string where an int is expected, throws
                // and returns the fallback. The ?? only matters for reference types and nullable
                // T.
                var result = value.Deserialize<T>();
                return result ?? fallback;
            }
            catch { return fallback; }
        }
        finally { _gate.Release(); }
    }

    private async Task<string?> GetNullableStringAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var cache = await LoadAsync().ConfigureAwait(false);
            if (!cache.TryGetValue(key, out var value)) return null;
            // Only JSON strings are accepted; numbers and other kinds return null.
            return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        finally { _gate.Release(); }
    }

    private async Task<int?> GetNullableIntAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var cache = await LoadAsync().ConfigureAwait(false);
            if (!cache.TryGetValue(key, out var value)) return null;
            // TryGetInt32 rejects fractions and values outside the int range, so 3000000000 reads
            // as null.
            return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : null;
        }
        finally { _gate.Release(); }
    }

    private async Task<long?> GetNullableLongAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var cache = await LoadAsync().ConfigureAwait(false);
            if (!cache.TryGetValue(key, out var value)) return null;
            return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var l) ? l : null;
        }
        finally { _gate.Release(); }
    }

    private async Task SetAsync<T>(string key, T value)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var cache = await LoadAsync().ConfigureAwait(false);
            // SerializeToElement turns, for example, int 5 into a Number element and a string into
            // a String element, which the typed readers above check for.
            cache[key] = JsonSerializer.SerializeToElement(value);
            await PersistAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task RemoveAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var cache = await LoadAsync().ConfigureAwait(false);
            // The file is rewritten only when the key existed.
            if (cache.Remove(key)) await PersistAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
}
