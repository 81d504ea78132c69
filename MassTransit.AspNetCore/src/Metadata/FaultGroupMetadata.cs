namespace MassTransit.Metadata;


/// <summary>
/// Faulted messages of one queue that share a consumer, a message type and an exception type.
/// </summary>
public class FaultGroupMetadata
{
    public string QueueName { get; set; } = string.Empty;
    public string ConsumerType { get; set; } = string.Empty;
    public string MessageType { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string? SampleMessage { get; set; }
    public long MessageCount { get; set; }
    public DateTime OldestEnqueueTime { get; set; }
    public DateTime NewestEnqueueTime { get; set; }
}
