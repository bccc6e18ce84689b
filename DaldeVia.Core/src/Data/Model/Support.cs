/*
 * Records for a list of support tickets and for the message thread of one ticket, keyed by
 * snake_case JSON names. Both lists default to empty, and timestamps stay as optional unparsed
 * strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace DaldeVia.Core.Data.Model;
public sealed record TicketsResponse
{
    [JsonPropertyName("tickets")] public List<SupportTicket> Tickets { get; init; } = new();
}

public sealed record SupportTicket
{
    /// <summary>
    /// Id is declared required, so deserialization fails when the "id" key is missing.
    /// </summary>
    [JsonPropertyName("id")]               [JsonConverter(typeof(FlexibleIntConverter))] public required int Id { get; init; }
    [JsonPropertyName("subject")]          public string Subject       { get; init; } = "";
    /// <summary>
    /// A ticket whose JSON omits "status" reads as "open".
    /// </summary>
    [JsonPropertyName("status")]           public string Status        { get; init; } = "open";
    [JsonPropertyName("last_message_at")]  public string? LastMessageAt { get; init; }
    [JsonPropertyName("created_at")]       public string? CreatedAt     { get; init; }
}

public sealed record TicketMessagesResponse
{
    [JsonPropertyName("messages")] public List<SupportMessage> Messages { get; init; } = new();
}

public sealed record SupportMessage
{
    /// <summary>
    /// As with tickets, a message without an "id" key fails to deserialize.
    /// </summary>
    [JsonPropertyName("id")]         [JsonConverter(typeof(FlexibleIntConverter))] public required int Id { get; init; }
    [JsonPropertyName("sender")]     public string Sender     { get; init; } = "";
    [JsonPropertyName("body")]       public string Body       { get; init; } = "";
    [JsonPropertyName("created_at")] public string? CreatedAt { get; init; }
}
