/*
 * Carries one endpoint's received, consumed and faulted counts with average and 95th-percentile
 * consume duration and latency in milliseconds.
 */
namespace MassTransit.AspNetCore.Contracts;

public class EndpointMetricsResponse
{
    public string EndpointName { get; set; } = string.Empty;
    public long Received { get; set; }
    public long Consumed { get; set; }
    public long Faulted { get; set; }
    public double ConsumeDurationMsAvg { get; set; }
    public double ConsumeDurationMsP95 { get; set; }
    public double ConsumeLatencyMsAvg { get; set; }
    public double ConsumeLatencyMsP95 { get; set; }
}
