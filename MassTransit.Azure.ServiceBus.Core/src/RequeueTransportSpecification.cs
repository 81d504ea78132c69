/*
 * One requeue request: by default it moves messages from the error side back to the queue itself.
 */
namespace MassTransit.AzureServiceBusTransport;


public class RequeueTransportSpecification
{
    public string QueueName { get; set; } = string.Empty;
    public string SourceQueueType { get; set; } = "error";
    public string TargetQueueType { get; set; } = "queue";
    /// <summary>
    /// Both limits default to zero, and the requeue loop runs only while each exceeds its running
    /// count, so zero moves nothing.
    /// </summary>
    public int MaxMessages { get; set; }
    public int MaxScanCount { get; set; }
    public long? MessageDeliveryId { get; set; }
    public string? MessageId { get; set; }
    public List<long>? MessageDeliveryIds { get; set; }
    public MessageFilterSpecification? FilterSpecification { get; set; }
}
