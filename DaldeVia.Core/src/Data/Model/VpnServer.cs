/*
 * Describes one VPN server as received from the API, filling in defaults for missing text fields
 * and reading numbers and booleans through flexible converters. The comma-separated protocols
 * string is split into AllProtocols, which Protocols passes to ProtocolAvailability.Supported for
 * filtering. The three JsonIgnore flags are never read from JSON, so any values they hold come
 * from code that builds the record. ServerListResponse wraps a server list with the same converter
 * that the bootstrap payload uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace DaldeVia.Core.Data.Model;

public sealed record VpnServer
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "Unnamed server";

    [JsonPropertyName("ip_address")]
    public string IpAddress { get; init; }

    [JsonPropertyName("country")]
    public string Country { get; init; } = "Unknown";

    [JsonPropertyName("country_code")]
    public string CountryCode { get; init; } = "XX";

    [JsonPropertyName("city")]
    public string? City { get; init; } = "";

    [JsonPropertyName("region")]
    public string? Region { get; init; }

    [JsonPropertyName("flag_emoji")]
    public string? FlagEmoji { get; init; }

    [JsonPropertyName("latitude")]
    [JsonConverter(typeof(FlexibleDoubleNullableConverter))]
    public double? Latitude { get; init; }

    [JsonPropertyName("longitude")]
    [JsonConverter(typeof(FlexibleDoubleNullableConverter))]
    public double? Longitude { get; init; }

    [JsonPropertyName("load_percent")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int LoadPercent { get; init; }

    [JsonPropertyName("avg_ping_ms")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int AvgPingMs { get; init; }

    [JsonPropertyName("is_featured")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsFeatured { get; init; }

    [JsonPropertyName("is_streaming")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsStreaming { get; init; }

    [JsonPropertyName("tier")]
    public string Tier { get; init; } = "premium";

    [JsonPropertyName("protocols")]
    public string? ProtocolsRaw { get; init; }

    /// <summary>
    /// These flags are skipped during deserialization, so a server parsed from JSON has
    /// IsPersonalConfig and IsOwnDedicatedServer false and PersonalConfigId null.
    /// </summary>
    [JsonIgnore]
    public bool IsPersonalConfig { get; init; }
    [JsonIgnore]
    public int? PersonalConfigId { get; init; }

    [JsonIgnore]
    public bool IsOwnDedicatedServer { get; init; }

    /// <summary>
    /// Every protocol name listed in the raw protocols field, trimmed,
    /// with empty entries dropped.
    /// </summary>
    [JsonIgnore]
    public List<string> AllProtocols => (ProtocolsRaw ?? "")
        .Split(',')
        .Select(s => s.Trim())
        .Where(s => s.Length > 0)
        .ToList();

    /// <summary>
    /// Both lists are rebuilt on every access, because they are expression-bodied. For example, a
    /// ProtocolsRaw of " a, ,b" gives AllProtocols [a, b], and that list is then passed to
    /// Supported.
    /// </summary>
    [JsonIgnore]
    public List<string> Protocols => DaldeVia.Core.Domain.ProtocolAvailability.Supported(AllProtocols);
}

public sealed record ServerListResponse
{
    [JsonPropertyName("servers")]
    [JsonConverter(typeof(LossyListConverter<VpnServer>))]
    public List<VpnServer> Servers { get; init; } = new();
}
