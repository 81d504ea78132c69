namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Which faulted messages of a queue an action applies to; QueueType is the queue type they are
/// taken from.
/// </summary>
public class FaultGroupActionSpecification
{
    public string? QueueName { get; set; }
    public string? QueueType { get; set; }
    public string? TargetQueueType { get; set; }
    public string? MessageId { get; set; }
    public string? MessageType { get; set; }
    public string? ConsumerType { get; set; }
    public string? ExceptionType { get; set; }
    public int MaxMessages { get; set; }
    public int MaxScanCount { get; set; }
    public long? MessageDeliveryId { get; set; }
    public List<long>? MessageDeliveryIds { get; set; }
}
