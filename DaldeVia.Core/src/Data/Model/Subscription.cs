/*
 * Models the plan catalog JSON: PlansResponse wraps a list of PlanRecord entries mapped from
 * snake_case keys, with converters on the numeric and bool fields. PlanRecord adds JSON-ignored
 * computed properties that derive a non-null price, a price label and a free flag from the same
 * value.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

/// <summary>Subscription catalog (<c>/api/v1/plans</c>) + shared plan models.</summary>
public sealed record PlansResponse
{
    /// <summary>
    /// Starts as an empty list, so a response lacking "plans" yields no entries.
    /// </summary>
    [JsonPropertyName("plans")] public List<PlanRecord> Plans { get; init; } = new();
}

public sealed record PlanRecord
{
    [JsonPropertyName("id"), JsonConverter(typeof(FlexibleIntConverter))] public int Id { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("description")] public string Description { get; init; }
    [JsonPropertyName("duration_days"), JsonConverter(typeof(FlexibleIntConverter))] public int DurationDays { get; init; }
    [JsonPropertyName("price"), JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? Price { get; init; } = 0.0;
    [JsonPropertyName("currency")] public string? Currency { get; init; } = "USD";
    [JsonPropertyName("max_devices"), JsonConverter(typeof(FlexibleIntConverter))] public int MaxDevices { get; init; }
    [JsonPropertyName("max_devices_unlimited"), JsonConverter(typeof(FlexibleBoolConverter))] public bool MaxDevicesUnlimited { get; init; }
    [JsonPropertyName("bandwidth_limit_gb"), JsonConverter(typeof(FlexibleIntConverter))] public int BandwidthLimitGb { get; init; }
    [JsonPropertyName("dedicated_ip_allowed"), JsonConverter(typeof(FlexibleBoolConverter))] public bool DedicatedIpAllowed { get; init; }
    [JsonPropertyName("apple_product_id")] public string? AppleProductId { get; init; }
    [JsonPropertyName("google_product_id")] public string? GoogleProductId { get; init; }
    [JsonPropertyName("windows_product_id")] public string? WindowsProductId { get; init; }

    /// <summary>
    /// Turns a null Price into 0.0, and PriceDisplay and IsFree both read through it, so a null
    /// price shows as "$0.00" and counts as free.
    /// </summary>
    [JsonIgnore] public double PriceValue => Price ?? 0.0;
    /// <summary>
    /// Invariant culture keeps a period separator on any locale, so 4.5 renders as "$4.50".
    /// </summary>
    [JsonIgnore] public string PriceDisplay => "$" + PriceValue.ToString("F2", CultureInfo.InvariantCulture);
    [JsonIgnore] public bool IsFree => PriceValue == 0.0;
}
