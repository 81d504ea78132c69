namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Holds one page of jobs in Items, with a separate TotalCount.
/// </summary>
public class JobMetadataResult
{
    public int TotalCount { get; set; }
    public List<JobMetadata> Items { get; set; } = new();
}
