/*
 * Shapes a dashboard summary of bus count, total messages and consume and fault rates, plus one
 * row per endpoint with start state, consumer and saga counts and message counts.
 */
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Contracts;

public class DashboardOverviewResponse
{
    public int Buses { get; set; }

    public long TotalMessages { get; set; }
    public double ConsumedRate { get; set; }
    public double FaultRate { get; set; }

    /// <summary>
    /// Starts as an empty list, so an overview with no endpoints has empty Rows rather than null.
    /// </summary>
    public List<DashboardEndpointResponse> Rows { get; set; } = [];
}

public class DashboardEndpointResponse
{
    public string BusName { get; set; } = string.Empty;
    public string EndpointName { get; set; } = string.Empty;
    public bool IsStarted { get; set; }
    public int ConsumerCount { get; set; }
    public int SagaCount { get; set; }
    public long Consumed { get; set; }
    public long Faulted { get; set; }
}
