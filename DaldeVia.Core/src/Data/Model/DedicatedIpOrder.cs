/*
 * Models the JSON for a list of dedicated IP orders: a wrapper record holds the orders, and each
 * order maps snake_case fields onto init-only properties. Two derived properties, skipped by the
 * serializer, turn the raw status and amount into a fulfilment flag and a non-null amount.
 */
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

public sealed record DedicatedIpOrdersResponse
{
    /// <summary>
    /// Starts as an empty list, so a response without "orders" yields zero orders instead of null.
    /// </summary>
    [JsonPropertyName("orders")]
    public List<DedicatedIpOrder> Orders { get; init; } = new();
}

public sealed record DedicatedIpOrder
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public required int Id { get; init; }

    /// <summary>
    /// Defaults to "queued" only when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "queued";

    [JsonPropertyName("target_server_id")]
    [JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? TargetServerId { get; init; }

    [JsonPropertyName("country")]
    public string? Country { get; init; }

    [JsonPropertyName("country_code")]
    public string? CountryCode { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("city")]
    public string? City { get; init; }

    [JsonPropertyName("flag_emoji")]
    public string? FlagEmoji { get; init; }

    [JsonPropertyName("server_name")]
    public string? ServerName { get; init; }

    [JsonPropertyName("dedicated_ip")]
    public string? DedicatedIp { get; init; }

    [JsonPropertyName("amount_paid")]
    [JsonConverter(typeof(FlexibleDoubleNullableConverter))]
    public double? AmountPaidRaw { get; init; }

    [JsonPropertyName("currency")]
    public string? Currency { get; init; }

    [JsonPropertyName("period_days")]
    [JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? PeriodDays { get; init; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; init; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("fulfilled_at")]
    public string? FulfilledAt { get; init; }

    /// <summary>
    /// Lowercases before comparing, so "Fulfilled" and "FULFILLED" both count.
    /// </summary>
    [JsonIgnore]
    public bool IsFulfilled => Status.ToLowerInvariant() == "fulfilled";

    /// <summary>
    /// A missing or null amount reads as 0 here, while AmountPaidRaw still tells that apart from a
    /// real zero.
    /// </summary>
    [JsonIgnore]
    public double AmountPaid => AmountPaidRaw ?? 0;
}
