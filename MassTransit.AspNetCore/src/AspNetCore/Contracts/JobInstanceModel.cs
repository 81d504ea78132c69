/*
 * Describes one job instance by address, last update and use times, an optional concurrency limit
 * and optional properties.
 */
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Contracts;

public class JobInstanceModel
{
    public string InstanceAddress { get; set; } = string.Empty;
    public DateTime? Updated { get; set; }
    public DateTime? Used { get; set; }
    public int? ConcurrentJobLimit { get; set; }
    public Dictionary<string, object>? Properties { get; set; }
}
