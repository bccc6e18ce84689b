/*
 * Records that System.Text.Json fills from snake_case response payloads. Each wrapper record holds
 * one list or object under a single key, and each item record maps its fields by JSON name. Ids
 * and flags go through the named custom converters rather than the default ones.
 */
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;


public sealed record SessionsResponse
{
    /// <summary>
    /// If the "sessions" key is absent, the initializer's empty list remains, so callers can
    /// iterate without a null check.
    /// </summary>
    [JsonPropertyName("sessions")]
    public List<UserSession> Sessions { get; init; } = new();
}

public sealed record UserSession
{
    [JsonPropertyName("session_id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int SessionId { get; init; }
    [JsonPropertyName("device_name")]
    public string? DeviceName { get; init; }
    [JsonPropertyName("device_os")]
    public string? DeviceOs { get; init; }
    [JsonPropertyName("ip_address")]
    public string? IpAddress { get; init; }
    /// <summary>
    /// The timestamp is kept as a raw string; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("last_seen")]
    public string? LastSeen { get; init; }
    [JsonPropertyName("is_current")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsCurrent { get; init; }
}

public sealed record NotificationsResponse
{
    [JsonPropertyName("notifications")]
    public List<AppNotification> Notifications { get; init; } = new();
}

public sealed record AppNotification
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; init; }
    [JsonPropertyName("title")]
    public string? Title { get; init; }
    [JsonPropertyName("body")]
    public string? Body { get; init; }
    [JsonPropertyName("is_read")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsRead { get; init; }
    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }
}

public sealed record SettingsResponse
{
    /// <summary>
    /// An absent "settings" key leaves a default-constructed AppSettings rather than null.
    /// </summary>
    [JsonPropertyName("settings")]
    public AppSettings Settings { get; init; } = new();
}
