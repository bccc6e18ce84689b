/*
 * Records that map the startup JSON payload onto a user profile, app settings, a server list, an
 * ads configuration, a client logging flag and per-platform update info. Properties are matched by
 * their snake_case names, and several fields go through flexible converters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace DaldeVia.Core.Data.Model;

public sealed record BootstrapResponse
{
    [JsonPropertyName("profile")]
    public UserProfile? Profile { get; init; }

    /// <summary>
    /// Settings and Ads start as fresh instances, so a payload that omits either key still yields
    /// non-null objects.
    /// </summary>
    [JsonPropertyName("settings")]
    public AppSettings Settings { get; init; } = new();

    [JsonPropertyName("servers")]
    [JsonConverter(typeof(LossyListConverter<VpnServer>))]
    public List<VpnServer> Servers { get; init; } = new();

    [JsonPropertyName("ads")]
    public AdsConfig Ads { get; init; } = new();

    /// <summary>
    /// When the key is absent, the initializer's true is kept, so client logging defaults to
    /// enabled.
    /// </summary>
    [JsonPropertyName("client_logging_enabled")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool ClientLoggingEnabled { get; init; } = true;

    /// <summary>
    /// Latest released build per platform, or null when none is configured.
    /// </summary>
    [JsonPropertyName("app_update")]
    public Dictionary<string, AppUpdateInfo>? AppUpdate { get; init; }
}

public sealed record AppUpdateInfo
{
    [JsonPropertyName("latest_version")]
    public string LatestVersion { get; init; }

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; init; }

    [JsonPropertyName("notes")]
    public string Notes { get; init; }
}
