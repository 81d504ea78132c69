namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Counts and settings of one queue: messages ready, scheduled, errored, dead-lettered and locked,
/// the consume, error and dead-letter counts, an optional maximum delivery count, the transport
/// properties, and a last-updated time.
/// </summary>
public class QueueMetadata
{
    public string QueueName { get; set; }
    public int QueueAutoDelete { get; set; }
    public long Ready { get; set; }
    public long Scheduled { get; set; }
    public long Errored { get; set; }
    public long DeadLettered { get; set; }
    public long Locked { get; set; }
    public long ConsumeCount { get; set; }
    public long ErrorCount { get; set; }
    public long DeadLetterCount { get; set; }
    public int? QueueMaxDeliveryCount { get; set; }
    public List<TransportMetadataProperty> Properties { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}
