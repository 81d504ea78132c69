namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Holds one page of subscriptions in Items, with a separate TotalCount.
/// </summary>
public class SubscriptionMetadataResult
{
    public int TotalCount { get; set; }
    public List<SubscriptionMetadata> Items { get; set; } = new();
}
