namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Holds one page of transport messages in Items, with a separate TotalCount.
/// </summary>
public class TransportMessageMetadataResult
{
    public int TotalCount { get; set; }
    public List<TransportMessageMetadata> Items { get; set; } = new();
}
