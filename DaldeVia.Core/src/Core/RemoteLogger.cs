using System.Text.Json.Nodes;
using DaldeVia.Core.Data.Remote;

namespace DaldeVia.Core.Core;

/// <summary>
/// Windows version of RemoteLogger. VPN/API failures can self-report to the server, built only from the
/// device identifiers the app already has (exact schema below). Reporting requires both the server-side
/// switch and the user's local consent.
/// </summary>
public static class RemoteLogger
{
    /// <summary>Server-side switch, mirrored from the account preference.</summary>
    private static volatile bool _serverEnabled = true;

    /// <summary>Without user consent the sink is a no-op: the server switch alone is not permission.</summary>
    private static volatile bool _userConsent;

    /// <summary>Mirror of the account preference. Intentionally fail-open until set: a lost config fetch
    /// must not turn error visibility off.</summary>
    public static void SetServerEnabled(bool enabled) => _serverEnabled = enabled;

    /// <summary>Local consent mirror; reporting happens only when serverEnabled && userConsent.</summary>
    public static void SetUserConsent(bool allowed) => _userConsent = allowed;

    private static readonly string AppVersion =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

    public static void Error(string category, string code, string message, string source, string? protocol = null, int? serverId = null)
    {
        if (!_serverEnabled || !_userConsent) return;
        _ = SendAsync(category, code, message, source, protocol, serverId);
    }

    private static async Task SendAsync(string category, string code, string message, string source, string? protocol, int? serverId)
    {
        try
        {
            var device = ServiceLocator.DeviceInfo;
            var evt = new JsonObject
            {
                ["level"] = "error",
                ["category"] = category,
                ["platform"] = DeviceInfo.DeviceOs,
                ["code"] = Trim(code, 80),
                ["message"] = Trim(message, 500),
                ["source"] = Trim(source, 120),
                ["app_version"] = AppVersion,
                ["os_version"] = device?.OsVersion,
                ["device_model"] = device?.Name,
                ["device_manufacturer"] = "Windows",
                ["device_uuid"] = device is null ? null : await device.UuidAsync().ConfigureAwait(false),
            };
            if (protocol is not null) evt["protocol"] = protocol;
            if (serverId.HasValue) evt["server_id"] = serverId.Value;
            await ServiceLocator.Api.PostClientLogsAsync(new JsonObject
            {
                ["events"] = new JsonArray(evt),
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ApexLog.W(nameof(RemoteLogger), "report failed: " + ex.Message);
        }
    }

    private static string? Trim(string? s, int max) => s is null ? null : (s.Length > max ? s[..max] : s);
}
