/*
 * Maps a connect reply from snake_case JSON keys, with the integer fields read through
 * FlexibleIntConverter. The "params" object keeps its values as raw JsonElement entries.
 * FlatParams turns them into a fresh string dictionary on each read, so callers get plain text
 * without handling JSON kinds.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DaldeVia.Core.Data.Model;
public sealed record PersonalServerConnectResponse
{
    [JsonPropertyName("attempt_id")]
    [JsonConverter(typeof(FlexibleIntConverter))] public required int AttemptId { get; init; }
    [JsonPropertyName("display_name")]  public string DisplayName  { get; init; } = "";
    [JsonPropertyName("protocol")]      public string ProtocolName { get; init; } = "";
    [JsonPropertyName("server_ip")]     public string ServerIp      { get; init; } = "";
    [JsonPropertyName("server_port")]
    [JsonConverter(typeof(FlexibleIntConverter))] public required int ServerPort  { get; init; }
    [JsonPropertyName("params")]
    public Dictionary<string, JsonElement> Params { get; init; } = new();

    [JsonIgnore]
    public Dictionary<string, string> FlatParams
    {
        get
        {
            var r = new Dictionary<string, string>();
            foreach (var (k, e) in Params)
            {
                // Null, object and array values are skipped rather than stored as empty strings,
                // so their keys are missing from the result.
                if (e.ValueKind is JsonValueKind.Null or JsonValueKind.Object or JsonValueKind.Array) continue;
                r[k] = e.ValueKind switch
                {
                    JsonValueKind.String => e.GetString() ?? "",
                    JsonValueKind.True   => "true",
                    JsonValueKind.False  => "false",
                    _                    => e.GetRawText(),
                };
            }
            return r;
        }
    }
}
