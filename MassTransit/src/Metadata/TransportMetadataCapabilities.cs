namespace MassTransit.Metadata;


/// <summary>
/// Flags showing which groups of transport explorer methods a transport supports, plus the labels
/// it gives sources and subscriptions in singular and plural form. Each flag matches a group of
/// methods on ITransportMetadataExplorer.
/// </summary>
public class TransportMetadataCapabilities
{
    public bool QueueMetadata { get; set; }
    public bool SourceMetadata { get; set; }
    public bool SubscriptionMetadata { get; set; }
    public string SourceLabel { get; set; }
    public string SourcesLabel { get; set; }
    public string SubscriptionLabel { get; set; }
    public string SubscriptionsLabel { get; set; }
    public bool MessageMetadata { get; set; }
    public bool QueuePurge { get; set; }
    public bool MessageSummary { get; set; }
    public bool MessageRequeue { get; set; }
    public bool BulkMessageRequeue { get; set; }
    public bool MessageArchive { get; set; }
}
