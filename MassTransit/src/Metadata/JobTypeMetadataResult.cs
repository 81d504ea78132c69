namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Holds one page of job types in Items, with a separate TotalCount.
/// </summary>
public class JobTypeMetadataResult
{
    public int TotalCount { get; set; }
    public List<JobTypeMetadata> Items { get; set; } = new();
}
