namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Holds one page of sources in Items, with a separate TotalCount.
/// </summary>
public class SourceMetadataResult
{
    public int TotalCount { get; set; }
    public List<SourceMetadata> Items { get; set; } = new();
}
