/*
 * Models one dedicated server as JSON, binding snake_case fields to init-only properties and
 * pre-filling several text fields so an absent field still gives a usable value. The one derived
 * member, skipped by the serializer, infers provisioning from whether an expiry is present.
 */
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

public sealed record MyDedicatedServer
{
    /// <summary>
    /// Marked required, so System.Text.Json rejects a payload without "id".
    /// </summary>
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public required int Id { get; init; }

    [JsonPropertyName("location_id")]
    [JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? LocationId { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("ip_address")]
    public string? IpAddress { get; init; }

    /// <summary>
    /// These defaults apply only when the field is absent; an explicit JSON null still leaves the
    /// property null, so readers must check for null.
    /// </summary>
    [JsonPropertyName("country")]
    public string? Country { get; init; } = "";

    [JsonPropertyName("country_code")]
    public string? CountryCode { get; init; } = "XX";

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("city")]
    public string? City { get; init; } = "";

    [JsonPropertyName("flag_emoji")]
    public string? FlagEmoji { get; init; }

    [JsonPropertyName("latitude")]
    [JsonConverter(typeof(FlexibleDoubleNullableConverter))]
    public double? Latitude { get; init; }

    [JsonPropertyName("longitude")]
    [JsonConverter(typeof(FlexibleDoubleNullableConverter))]
    public double? Longitude { get; init; }

    [JsonPropertyName("load_percent")]
    [JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? LoadPercent { get; init; }

    [JsonPropertyName("avg_ping_ms")]
    [JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? AvgPingMs { get; init; }

    [JsonPropertyName("protocols")]
    public List<string> Protocols { get; init; } = new();

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; init; }

    [JsonPropertyName("grace_until")]
    public string? GraceUntil { get; init; }

    [JsonPropertyName("assignment_status")]
    public string? AssignmentStatus { get; init; }

    [JsonPropertyName("google_product_id")]
    public string? GoogleProductId { get; init; }

    [JsonPropertyName("apple_product_id")]
    public string? AppleProductId { get; init; }

    /// <summary>
    /// True whenever ExpiresAt is null, whether the field was missing or sent as null, so a server
    /// with no expiry yet counts as provisioning.
    /// </summary>
    [JsonIgnore]
    public bool IsProvisioning => ExpiresAt == null;
}
