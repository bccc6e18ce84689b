/*
 * Carries client preference flags as an immutable record mapped from snake_case JSON keys, with
 * the converters attached to each bool and int field. Absent keys leave every flag false, three
 * reconnect attempts and the "auto" protocol.
 */
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

/// <summary>Client-side preferences: kill switch, auto-connect / auto-reconnect, default protocol and
/// diagnostics.</summary>
public sealed record AppSettings
{
    [JsonPropertyName("kill_switch_enabled"), JsonConverter(typeof(FlexibleBoolConverter))] public bool KillSwitchEnabled { get; init; }
    [JsonPropertyName("auto_connect_enabled"), JsonConverter(typeof(FlexibleBoolConverter))] public bool AutoConnectEnabled { get; init; }
    [JsonPropertyName("auto_reconnect_enabled"), JsonConverter(typeof(FlexibleBoolConverter))] public bool AutoReconnectEnabled { get; init; }
    /// <summary>
    /// No range check happens here; whatever integer the converter yields is stored.
    /// </summary>
    [JsonPropertyName("auto_reconnect_attempts"), JsonConverter(typeof(FlexibleIntConverter))] public int AutoReconnectAttempts { get; init; } = 3;
    [JsonPropertyName("default_protocol")] public string DefaultProtocol { get; init; } = "auto";
    [JsonPropertyName("send_diagnostics"), JsonConverter(typeof(FlexibleBoolConverter))] public bool SendDiagnostics { get; init; }
}
