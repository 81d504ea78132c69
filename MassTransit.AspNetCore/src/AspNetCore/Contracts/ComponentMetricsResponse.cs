/*
 * Carries one component's consumed and faulted counts with average and 95th-percentile consume
 * duration and latency, all in milliseconds.
 */
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Contracts;

public class ComponentMetricsResponse
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "unknown" rather than empty, so a response whose category is never set still
    /// carries a label.
    /// </summary>
    public string Category { get; set; } = "unknown";
    public string? EndpointName { get; set; }
    public long Consumed { get; set; }
    public long Faulted { get; set; }
    public double ConsumeDurationMsAvg { get; set; }
    public double ConsumeDurationMsP95 { get; set; }
    public double ConsumeLatencyMsAvg { get; set; }
    public double ConsumeLatencyMsP95 { get; set; }
}
