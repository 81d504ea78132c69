/*
 * Holds one timestamped sample of received, consumed, published, sent and faulted counts with
 * average consume duration and latency in milliseconds.
 */
namespace MassTransit.AspNetCore.Contracts;

public class MetricsPointResponse
{
    public DateTimeOffset Timestamp { get; set; }
    public long Received { get; set; }
    public long Consumed { get; set; }
    public long Published { get; set; }
    public long Sent { get; set; }
    public long Faulted { get; set; }
    public double ConsumeDurationMsAvg { get; set; }
    public double ConsumeLatencyMsAvg { get; set; }
}
