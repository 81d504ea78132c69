namespace MassTransit.Metadata;


/// <summary>
/// The counts GetMessageSummary returns: total messages, plus queue, error, dead-letter, scheduled
/// and locked messages.
/// </summary>
public class TransportMessageSummaryMetadata
{
    public long TotalMessages { get; set; }
    public long QueueMessages { get; set; }
    public long ErrorMessages { get; set; }
    public long DeadLetterMessages { get; set; }
    public long ScheduledMessages { get; set; }
    public long LockedMessages { get; set; }
}
