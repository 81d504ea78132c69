namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Holds one page of queues in Items, with a separate TotalCount.
/// </summary>
public class QueueMetadataResult
{
    public int TotalCount { get; set; }
    public List<QueueMetadata> Items { get; set; } = new();
}
