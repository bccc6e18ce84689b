/*
 * Holds a connect reply read from snake_case JSON: a required session id, free-form client
 * settings, a speed limit and two optional IP strings.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

public sealed record ConnectResponse
{
    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    /// <summary>
    /// Values stay as JsonElement so any JSON type can be kept and read later; the initializer
    /// gives an empty map when client_config is absent.
    /// </summary>
    [JsonPropertyName("client_config")]
    public Dictionary<string, JsonElement> ClientConfig { get; init; } = new();

    [JsonPropertyName("speed_limit_kbps")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int SpeedLimitKbps { get; init; }

    /// <summary>
    /// Null when server_ip is missing, as is assigned_ip.
    /// </summary>
    [JsonPropertyName("server_ip")]
    public string? ServerIp { get; init; }

    [JsonPropertyName("assigned_ip")]
    public string? AssignedIp { get; init; }
}
