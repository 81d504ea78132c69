/*
 * Holds one running job's id, the instance address running it, an optional attempt id, its
 * deadline and optional properties.
 */
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Contracts;

public class ActiveJobModel
{
    public string JobId { get; set; } = string.Empty;
    public string InstanceAddress { get; set; } = string.Empty;
    public string? AttemptId { get; set; }
    public DateTime Deadline { get; set; }
    public Dictionary<string, object>? Properties { get; set; }
}
