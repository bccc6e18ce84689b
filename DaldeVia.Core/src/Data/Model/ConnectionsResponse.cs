/*
 * Holds the JSON "connections" array as a list, which stays empty when the key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace DaldeVia.Core.Data.Model;
public sealed record ConnectionsResponse
{
    [JsonPropertyName("connections")] public List<ConnectionRecord> Connections { get; init; } = new();
}
