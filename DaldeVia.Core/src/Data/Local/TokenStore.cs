using System.Security.Cryptography;
using System.Text;

namespace DaldeVia.Core.Data.Local;

/// <summary>
/// API bearer token persisted as a DPAPI (CurrentUser-scoped) encrypted blob, mirroring the
/// original app's EncryptedSharedPreferences usage. Thread-safe via a gate; reads can happen
/// from any thread.
/// </summary>
public sealed class TokenStore
{
    private static readonly Lazy<TokenStore> _instance = new(() => new TokenStore());
    public static TokenStore Instance => _instance.Value;

    private const string FolderName = "DaldeVia";
    private const string FileName = "token.dat";

    // Fixed entropy: cheap defense in depth.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("daldevia_secure_prefs/api_token");

    private readonly string _filePath;
    private readonly object _gate = new();
    private string? _cached;
    private bool _loaded;

    private TokenStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, FileName);
    }

    /// <summary>Invoked after the token changes. Subscribers decide what to do with cached state.</summary>
    public Action? OnAccountChanged { get; set; }

    public string? ReadToken()
    {
        lock (_gate)
        {
            if (_loaded) return _cached;
            _cached = LoadFromDisk();
            _loaded = true;
            return _cached;
        }
    }

    public void SaveToken(string token)
    {
        bool changed;
        lock (_gate)
        {
            var previous = _loaded ? _cached : LoadFromDisk();
            WriteToDisk(token);
            _cached = token;
            _loaded = true;
            changed = previous != token;
        }
        if (changed)
        {
            OnAccountChanged?.Invoke();
        }
    }

    public void DeleteToken()
    {
        bool changed;
        lock (_gate)
        {
            changed = (_loaded ? _cached : LoadFromDisk()) is not null;
            try { if (File.Exists(_filePath)) File.Delete(_filePath); }
            catch (Exception) { }
            _cached = null;
            _loaded = true;
        }
        if (changed)
        {
            OnAccountChanged?.Invoke();
        }
    }

    private string? LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var encrypted = File.ReadAllBytes(_filePath);
            if (encrypted.Length == 0) return null;
            var raw = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception)
        {
            // A corrupt blob must not wedge the app; drop it so the next sign-in starts clean.
            try { if (File.Exists(_filePath)) File.Delete(_filePath); } catch { }
            return null;
        }
    }

    private void WriteToDisk(string token)
    {
        try
        {
            var raw = Encoding.UTF8.GetBytes(token);
            var encrypted = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_filePath, encrypted);
        }
        catch (Exception)
        {
        }
    }
}
