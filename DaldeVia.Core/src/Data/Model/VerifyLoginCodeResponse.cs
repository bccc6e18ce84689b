/*
 * Holds a login code check reply where every field is optional, so a missing token, user id or
 * email reads as null.
 */
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

public sealed record VerifyLoginCodeResponse
{
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    /// <summary>
    /// A nullable int, so an absent user_id stays null instead of becoming 0.
    /// </summary>
    [JsonPropertyName("user_id")]
    [JsonConverter(typeof(FlexibleIntNullableConverter))]
    public int? UserId { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }
}
