/*
 * A mutable envelope in which every field may be null and is filled by deserialization.
 */
namespace MassTransit.AzureServiceBusTransport;


/// <summary>
/// The envelope a message body carries around the message itself.
/// </summary>
public class MessageEnvelope
{
    public string? MessageId { get; set; }
    public string? RequestId { get; set; }
    public string? CorrelationId { get; set; }
    public string? ConversationId { get; set; }
    public string? InitiatorId { get; set; }
    public string? SourceAddress { get; set; }
    public string? DestinationAddress { get; set; }
    public string? ResponseAddress { get; set; }
    public string? FaultAddress { get; set; }
    /// <summary>
    /// An array of type names; the requeue filter joins them with ";" to compare against a filter
    /// value.
    /// </summary>
    public string[]? MessageType { get; set; }
    public DateTime? SentTime { get; set; }
    /// <summary>
    /// Starts empty, and the parser also replaces a null from the body with an empty map, so
    /// readers can enumerate it without checking.
    /// </summary>
    public Dictionary<string, object> Headers { get; set; } = new();
    public object? Host { get; set; }
}
