/*
 * Holds the server's rewarded-ad settings, read with System.Text.Json from snake_case keys, with
 * the bool and int fields passing through FlexibleBoolConverter and FlexibleIntConverter. A
 * property missing from the payload keeps its initializer, so Enabled stays false while both
 * placements default to on. UnitFor then picks which ad unit string a placement loads.
 */
using System.Text.Json.Serialization;

namespace DaldeVia.Core.Data.Model;

/// <summary>Rewarded-ad gate (<c>/api/v1/ads/config</c>).</summary>
public sealed record AdsConfig
{
    [JsonPropertyName("enabled"), JsonConverter(typeof(FlexibleBoolConverter))] public bool Enabled { get; init; }
    /// <summary>
    /// The true initializers here and on OnDisconnect apply only when the key is absent; an
    /// explicit JSON value replaces them.
    /// </summary>
    [JsonPropertyName("on_connect"), JsonConverter(typeof(FlexibleBoolConverter))] public bool OnConnect { get; init; } = true;
    [JsonPropertyName("on_disconnect"), JsonConverter(typeof(FlexibleBoolConverter))] public bool OnDisconnect { get; init; } = true;
    [JsonPropertyName("min_watch_seconds"), JsonConverter(typeof(FlexibleIntConverter))] public int MinWatchSeconds { get; init; } = 30;
    [JsonPropertyName("provider")] public string Provider { get; init; } = "admob";
    [JsonPropertyName("ad_unit_id")] public string AdUnitId { get; init; } = "";
    [JsonPropertyName("ad_unit_id_disconnect")] public string AdUnitIdDisconnect { get; init; } = "";
    [JsonPropertyName("free_tier_available"), JsonConverter(typeof(FlexibleBoolConverter))] public bool FreeTierAvailable { get; init; }
    [JsonPropertyName("misconfigured"), JsonConverter(typeof(FlexibleBoolConverter))] public bool Misconfigured { get; init; }

    /// <summary>Intro trial state reported by the server.</summary>
    [JsonPropertyName("intro_trial_active"), JsonConverter(typeof(FlexibleBoolConverter))] public bool IntroTrialActive { get; init; }
    /// <summary>
    /// Kept as the raw server string; nothing here parses it as a date.
    /// </summary>
    [JsonPropertyName("intro_trial_ends_at")] public string? IntroTrialEndsAt { get; init; }
    [JsonPropertyName("intro_trial_expired"), JsonConverter(typeof(FlexibleBoolConverter))] public bool IntroTrialExpired { get; init; }

    /// <summary>Rewarded unit to use for a given placement (the dedicated disconnect unit falls back to the
    /// connect unit when unset).</summary>
    public string UnitFor(bool disconnectPlacement) =>
        disconnectPlacement && !string.IsNullOrWhiteSpace(AdUnitIdDisconnect) ? AdUnitIdDisconnect : AdUnitId;
}
