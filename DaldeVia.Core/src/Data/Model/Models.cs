/*
 * Immutable records that System.Text.Json fills from snake_case JSON replies. Each
 * JsonPropertyName fixes the wire key, so renaming a C# property keeps the JSON contract, but
 * editing the attribute string breaks it. Numbers and booleans are read through the Flexible
 * converters named on each property. Initializer values only take effect when a key is absent from
 * the payload.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

public sealed record ClientLogAck
{
    [JsonPropertyName("accepted"), JsonConverter(typeof(FlexibleIntConverter))]
    public int Accepted { get; init; }

    /// <summary>
    /// Defaults to true, so an ack that omits logging_enabled leaves logging on, while a missing
    /// throttled stays false.
    /// </summary>
    [JsonPropertyName("logging_enabled"), JsonConverter(typeof(FlexibleBoolConverter))]
    public bool LoggingEnabled { get; init; } = true;

    [JsonPropertyName("throttled"), JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Throttled { get; init; }
}

public sealed record AdStatusResponse
{
    [JsonPropertyName("completed"), JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Completed { get; init; }

    [JsonPropertyName("verified_by_network"), JsonConverter(typeof(FlexibleBoolConverter))]
    public bool VerifiedByNetwork { get; init; }

    [JsonPropertyName("expired"), JsonConverter(typeof(FlexibleBoolConverter))]
    public bool Expired { get; init; }
}

public sealed record GoogleVerifyResponse
{
    /// <summary>
    /// The nullable type lets a reply without subscription_id stay null instead of reading as 0;
    /// payment_id and amount below work the same way.
    /// </summary>
    [JsonPropertyName("subscription_id"), JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? SubscriptionId { get; init; }

    [JsonPropertyName("plan")]
    public string? Plan { get; init; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("payment_id"), JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? PaymentId { get; init; }

    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("amount"), JsonConverter(typeof(FlexibleDoubleNullableConverter))]
    public double? Amount { get; init; }

    [JsonPropertyName("currency")]
    public string? Currency { get; init; }

    [JsonPropertyName("already_consumed"), JsonConverter(typeof(FlexibleBoolConverter))]
    public bool AlreadyConsumed { get; init; }
}

public sealed record WebHandoffResponse
{
    [JsonPropertyName("url")]
    public string? Url { get; init; }

    /// <summary>
    /// A reply without expires_in yields 90; a present value replaces the default.
    /// </summary>
    [JsonPropertyName("expires_in"), JsonConverter(typeof(FlexibleIntConverter))]
    public int ExpiresIn { get; init; } = 90;
}

public sealed record PersonalServersResponse
{
    /// <summary>
    /// Starts as an empty list, so a reply that lacks personal_servers gives zero servers instead
    /// of null.
    /// </summary>
    [JsonPropertyName("personal_servers")]
    public List<PersonalServer> PersonalServers { get; init; } = new();
}

public sealed record PersonalServer
{
    [JsonPropertyName("id"), JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; init; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// The C# name differs from the wire key protocol; the attribute, not the property name, binds
    /// the two.
    /// </summary>
    [JsonPropertyName("protocol")]
    public string ProtocolName { get; init; } = "";

    [JsonPropertyName("server_ip")]
    public string ServerIp { get; init; } = "";

    [JsonPropertyName("server_port"), JsonConverter(typeof(FlexibleIntConverter))]
    public int ServerPort { get; init; }

    [JsonPropertyName("country_code")]
    public string? CountryCode { get; init; }

    [JsonPropertyName("is_default"), JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsDefault { get; init; }
}
