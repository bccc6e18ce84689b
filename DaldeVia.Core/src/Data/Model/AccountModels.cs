using System.Globalization;
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

public sealed record UserProfile
{
    [JsonPropertyName("full_name")] public string? FullName { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("referral_code")] public string? ReferralCode { get; init; }
    /// <summary>
    /// Accepts 1, "1", "yes" and similar values as true.
    /// </summary>
    [JsonPropertyName("email_verified"), JsonConverter(typeof(FlexibleBoolConverter))] public bool EmailVerified { get; init; }
    [JsonPropertyName("auth_provider")] public string? AuthProvider { get; init; }
    /// <summary>
    /// When the key is absent this stays true. Only an explicit falsy value turns it off.
    /// </summary>
    [JsonPropertyName("is_free_tier_user"), JsonConverter(typeof(FlexibleBoolConverter))] public bool IsFreeTierUser { get; init; } = true;
}

public sealed record SocialSignInResponse
{
    [JsonPropertyName("token")] public string? Token { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
}

public sealed record RequestLoginCodeResponse
{
    [JsonPropertyName("message")] public string? Message { get; init; }
}

public sealed record WalletData
{
    [JsonPropertyName("balance"), JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? Balance { get; init; }
    /// <summary>
    /// A malformed transaction is dropped instead of failing the whole wallet.
    /// </summary>
    [JsonPropertyName("transactions"), JsonConverter(typeof(LossyListConverter<WalletTransaction>))]
    public List<WalletTransaction> Transactions { get; init; } = new();
}

public sealed record WalletTransaction
{
    [JsonPropertyName("amount"), JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? Amount { get; init; }
    [JsonPropertyName("kind")] public string? Kind { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; init; }
}

public sealed record PaymentsResponse
{
    [JsonPropertyName("payments"), JsonConverter(typeof(LossyListConverter<PaymentRecord>))]
    public List<PaymentRecord> Payments { get; init; } = new();
}

public sealed record PaymentRecord
{
    /// <summary>
    /// A string id such as "42" reads as 42. A missing or unreadable id becomes 0.
    /// </summary>
    [JsonPropertyName("id"), JsonConverter(typeof(FlexibleIntConverter))] public int Id { get; init; }
    [JsonPropertyName("plan_name")] public string? PlanName { get; init; }
    [JsonPropertyName("kind")] public string? Kind { get; init; }
    [JsonPropertyName("amount"), JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? Amount { get; init; }
    /// <summary>
    /// The default applies only when the key is absent. An explicit JSON null still sets null.
    /// </summary>
    [JsonPropertyName("currency")] public string? Currency { get; init; } = "USD";
    [JsonPropertyName("method")] public string? Method { get; init; }
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("paid_at")] public string? PaidAt { get; init; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; init; }

    /// <summary>
    /// The "$" is fixed whatever Currency holds. Amount 12.5 shows "$12.50" and a null Amount shows
    /// "$0.00". InvariantCulture keeps the point as the decimal separator.
    /// </summary>
    [JsonIgnore] public string AmountDisplay => "$" + (Amount ?? 0.0).ToString("F2", CultureInfo.InvariantCulture);
}

public sealed record DedicatedLocationsResponse
{
    [JsonPropertyName("locations"), JsonConverter(typeof(LossyListConverter<DedicatedLocation>))]
    public List<DedicatedLocation> Locations { get; init; } = new();
}

public sealed record DedicatedLocation
{
    [JsonPropertyName("location_id"), JsonConverter(typeof(FlexibleIntConverter))] public int LocationId { get; init; }
    [JsonPropertyName("country")] public string? Country { get; init; }
    [JsonPropertyName("state")] public string? State { get; init; }
    [JsonPropertyName("city")] public string? City { get; init; }
    [JsonPropertyName("flag_emoji")] public string? FlagEmoji { get; init; }
    [JsonPropertyName("display_price"), JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? DisplayPrice { get; init; }
    /// <summary>
    /// The "USD" default covers only an absent key. An explicit JSON null is still assigned despite
    /// the non-nullable type.
    /// </summary>
    [JsonPropertyName("currency")] public string Currency { get; init; } = "USD";
}

public sealed record MyDedicatedServersResponse
{
    [JsonPropertyName("servers"), JsonConverter(typeof(LossyListConverter<MyDedicatedServer>))]
    public List<MyDedicatedServer> Servers { get; init; } = new();
}

public sealed record DedicatedIpOrderReceipt
{
    [JsonPropertyName("order")] public DedicatedIpOrder? Order { get; init; }
}

public sealed record ConnectionRecord
{
    [JsonPropertyName("server_name")] public string? ServerName { get; init; }
    [JsonPropertyName("protocol")] public string? Protocol { get; init; }
    [JsonPropertyName("connected_at")] public string? ConnectedAt { get; init; }
    /// <summary>
    /// Byte counts are doubles so that large counts or numeric strings still parse.
    /// </summary>
    [JsonPropertyName("bytes_sent"), JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? BytesSent { get; init; }
    [JsonPropertyName("bytes_received"), JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? BytesReceived { get; init; }
    [JsonPropertyName("disconnect_reason")] public string? DisconnectReason { get; init; }
}

public sealed record DnsFilteringState
{
    [JsonPropertyName("block_ads"), JsonConverter(typeof(FlexibleBoolConverter))] public bool BlockAds { get; init; }
    [JsonPropertyName("block_malware"), JsonConverter(typeof(FlexibleBoolConverter))] public bool BlockMalware { get; init; }
}

public sealed record TrustedNetworksResponse
{
    /// <summary>
    /// This is a plain list. Unlike the lossy lists, one malformed network fails the whole
    /// response.
    /// </summary>
    [JsonPropertyName("trusted_networks")] public List<TrustedNetwork> TrustedNetworks { get; init; } = new();
}

public sealed record TrustedNetwork
{
    [JsonPropertyName("id"), JsonConverter(typeof(FlexibleIntConverter))] public int Id { get; init; }
    /// <summary>
    /// Empty when the key is absent.
    /// </summary>
    [JsonPropertyName("ssid")] public string Ssid { get; init; } = "";
}

public sealed record SelectServerResponse
{
    [JsonPropertyName("server")] public VpnServer? Server { get; init; }
}
