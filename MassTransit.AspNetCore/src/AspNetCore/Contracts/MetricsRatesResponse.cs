/*
 * Expresses received, consumed, published, sent and faulted message throughput as per-second
 * rates.
 */
namespace MassTransit.AspNetCore.Contracts;

public class MetricsRatesResponse
{
    public double ReceivedPerSecond { get; set; }
    public double ConsumedPerSecond { get; set; }
    public double PublishedPerSecond { get; set; }
    public double SentPerSecond { get; set; }
    public double FaultedPerSecond { get; set; }
}
