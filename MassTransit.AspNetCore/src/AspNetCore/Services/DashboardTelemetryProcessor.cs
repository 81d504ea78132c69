/*
 * A background loop drains the telemetry channel and routes each event by its concrete type to the
 * metrics and flow services. A single loop does the reading, which matches the channel's
 * single-reader setting, so events are processed one at a time in arrival order. The loop ends
 * when the host's stopping token is cancelled.
 */
namespace MassTransit.AspNetCore.Services;

using Microsoft.Extensions.Hosting;


public class DashboardTelemetryProcessor :
    BackgroundService
{
    readonly DashboardTelemetryChannel _channel;
    readonly IFlowService _flow;
    readonly IMetricsService _metrics;

    public DashboardTelemetryProcessor(DashboardTelemetryChannel channel, IMetricsService metrics, IFlowService flow)
    {
        _channel = channel;
        _metrics = metrics;
        _flow = flow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var telemetryEvent in _channel.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            Process(telemetryEvent);
    }

    void Process(DashboardTelemetryEvent telemetryEvent)
    {
        // Event types not matched here are still read from the channel but are discarded without
        // any recording.
        switch (telemetryEvent)
        {
            case ReceivedTelemetryEvent received:
                _metrics.RecordReceived(received.BusName, received.EndpointName);
                break;

            case ConsumedTelemetryEvent consumed:
                // A faulted consume goes to the fault counter instead of the consumed counter, but
                // both cases still feed the flow record below.
                if (consumed.Faulted)
                {
                    _metrics.RecordConsumeFault(consumed.BusName, consumed.EndpointName, consumed.ComponentName, consumed.Category, consumed.Duration, consumed.SentTime);
                }
                else
                    _metrics.RecordConsumed(consumed.BusName, consumed.EndpointName, consumed.ComponentName, consumed.Category, consumed.Duration, consumed.SentTime);

                _flow.RecordConsumed(consumed.BusName, consumed.EndpointName, consumed.InputAddress, consumed.SourceAddress, consumed.DestinationAddress, consumed.ConversationId,
                    consumed.MessageType);
                break;

            case ProducedTelemetryEvent produced:
                // The flag chooses between publish and send, and each branch records both a metric
                // and a flow entry.
                if (produced.Published)
                {
                    _metrics.RecordPublished(produced.BusName, produced.EndpointName);
                    _flow.RecordPublished(produced.BusName, produced.EndpointName, produced.DestinationAddress, produced.ConversationId, produced.MessageType);
                }
                else
                {
                    _metrics.RecordSent(produced.BusName, produced.EndpointName);
                    _flow.RecordSent(produced.BusName, produced.EndpointName, produced.DestinationAddress, produced.ConversationId, produced.MessageType);
                }

                break;

            case FaultTelemetryEvent fault:
                // The fault is only counted, and no flow entry is recorded for it.
                _metrics.RecordFault(fault.BusName, fault.EndpointName);
                break;
        }
    }
}
