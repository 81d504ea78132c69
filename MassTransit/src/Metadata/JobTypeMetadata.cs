namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// A job type with its active job count and its concurrency limits (regular, an override with an
/// expiration, and global), plus properties. The lists of active jobs and instances start empty.
/// </summary>
public class JobTypeMetadata
{
    public Guid JobTypeId { get; init; }
    public string Name { get; init; }
    public int ActiveJobCount { get; init; }
    public int ConcurrentJobLimit { get; init; }
    public int? OverrideJobLimit { get; init; }
    public DateTime? OverrideLimitExpiration { get; init; }
    public int? GlobalConcurrentJobLimit { get; init; }
    public Dictionary<string, object>? Properties { get; init; }
    public List<ActiveJobMetadata> ActiveJobs { get; init; } = new();
    public List<JobTypeInstanceMetadata> Instances { get; init; } = new();
}
