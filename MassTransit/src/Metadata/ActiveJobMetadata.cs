/*
 * Describes a running job: its id, optional attempt, deadline, instance address and extra
 * properties, all set only during object initialization.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


public class ActiveJobMetadata
{
    public Guid JobId { get; init; }
    public Guid? AttemptId { get; init; }
    public DateTime Deadline { get; init; }
    public Uri InstanceAddress { get; init; }
    public Dictionary<string, object>? Properties { get; init; }
}
