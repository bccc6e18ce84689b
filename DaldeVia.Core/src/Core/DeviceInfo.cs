using System.Runtime.InteropServices;
using DaldeVia.Core.Data.Local;

namespace DaldeVia.Core.Core;

/// <summary>
/// Runtime device details shared across screens and the remote error logger: the OS version (derived
/// live each read, since it is genuine device state) and the persisted install UUID.
/// </summary>
public sealed class DeviceInfo
{
    public const string DeviceOs = "windows";

    private readonly PreferencesStore _prefs;

    public DeviceInfo(PreferencesStore prefs) => _prefs = prefs;

    /// <summary>The machine's network name, falling back to a generic label.</summary>
    public string Name
    {
        get
        {
            var machine = Environment.MachineName;
            return string.IsNullOrWhiteSpace(machine) ? "Windows PC" : machine;
        }
    }

    /// <summary>The running Windows build as reported by the runtime, without the "Microsoft " prefix.
    /// Read live because the OS version is genuine device state.</summary>
    public string OsVersion
    {
        get
        {
            var v = RuntimeInformation.OSDescription?.Trim() ?? "";
            if (v.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
                v = v.Substring("Microsoft ".Length);
            return string.IsNullOrWhiteSpace(v) ? "Windows" : v;
        }
    }

    public Task<string> UuidAsync() => _prefs.DeviceUuidAsync();
}
