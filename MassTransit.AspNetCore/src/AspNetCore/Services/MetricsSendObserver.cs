/*
 * Reports an endpoint's sent messages to the dashboard telemetry sink. PostSend writes a produced
 * event with the destination, conversation and message type short name, flagged false; the publish
 * observer writes the same event flagged true. A failed send writes only a fault event tagged with
 * bus and endpoint, without the exception. PreSend does nothing.
 */
using MassTransit.Internals;


namespace MassTransit.AspNetCore.Services;

public class MetricsSendObserver :
    ISendObserver
{
    private readonly string _busName;
    private readonly string _endpointName;
    private readonly IDashboardTelemetrySink _telemetry;

    public MetricsSendObserver(IDashboardTelemetrySink telemetry, string busName, string endpointName)
    {
        _telemetry = telemetry;
        _busName = busName;
        _endpointName = endpointName;
    }

    public Task PreSend<T>(SendContext<T> context)
        where T : class
    {
        return Task.CompletedTask;
    }

    public Task PostSend<T>(SendContext<T> context)
        where T : class
    {
        _telemetry.TryWrite(new ProducedTelemetryEvent(
            _busName,
            _endpointName,
            context.DestinationAddress,
            context.ConversationId,
            TypeCache<T>.ShortName,
            false));

        return Task.CompletedTask;
    }

    public Task SendFault<T>(SendContext<T> context, Exception exception)
        where T : class
    {
        _telemetry.TryWrite(new FaultTelemetryEvent(_busName, _endpointName));
        return Task.CompletedTask;
    }
}
