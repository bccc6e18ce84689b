/*
 * Holds an ad token reply read from snake_case JSON, with two integer fields passed through a
 * custom converter.
 */
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

public sealed record AdTokenResponse
{
    /// <summary>
    /// Marked required, so deserializing JSON that lacks ad_token fails rather than leaving it
    /// null.
    /// </summary>
    [JsonPropertyName("ad_token")]
    public required string AdToken { get; init; }

    [JsonPropertyName("min_watch_seconds")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int MinWatchSeconds { get; init; }

    /// <summary>
    /// Stays 0 when expires_in is absent.
    /// </summary>
    [JsonPropertyName("expires_in")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int ExpiresIn { get; init; }
}
