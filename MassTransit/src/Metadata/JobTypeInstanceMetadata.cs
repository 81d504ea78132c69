namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// One instance serving a job type: its address, the update and use times, its optional concurrency
/// limit and its properties.
/// </summary>
public class JobTypeInstanceMetadata
{
    public Uri InstanceAddress { get; init; }
    public DateTime? Updated { get; init; }
    public DateTime? Used { get; init; }
    public int? ConcurrentJobLimit { get; init; }
    public IDictionary<string, object>? Properties { get; init; }
}
