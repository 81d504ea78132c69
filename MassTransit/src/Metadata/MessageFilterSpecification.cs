namespace MassTransit.Metadata;


/// <summary>
/// Criteria for filtering transport messages. Every field is optional, and MessageTypeContains
/// takes several strings, not one.
/// </summary>
public class MessageFilterSpecification
{
    public string? QueueName { get; set; }
    public string? QueueType { get; set; }
    public string? MessageId { get; set; }
    public string? MessageType { get; set; }
    public string[]? MessageTypeContains { get; set; }
    public string? ConsumerType { get; set; }
    public string? ExceptionType { get; set; }
}
