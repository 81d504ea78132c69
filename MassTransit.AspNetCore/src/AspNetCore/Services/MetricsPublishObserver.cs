/*
 * Reports an endpoint's published messages to the dashboard telemetry sink. After a successful
 * publish, it writes a produced event with the destination, conversation and the message type's
 * short name, flagged true; the send observer passes false. A failed publish writes only a fault
 * event tagged with bus and endpoint, without the exception. PrePublish does nothing.
 */
using MassTransit.Internals;


namespace MassTransit.AspNetCore.Services;

public class MetricsPublishObserver :
    IPublishObserver
{
    private readonly string _busName;
    private readonly string _endpointName;
    private readonly IDashboardTelemetrySink _telemetry;

    public MetricsPublishObserver(IDashboardTelemetrySink telemetry, string busName, string endpointName)
    {
        _telemetry = telemetry;
        _busName = busName;
        _endpointName = endpointName;
    }

    public Task PrePublish<T>(PublishContext<T> context)
        where T : class
    {
        return Task.CompletedTask;
    }

    public Task PostPublish<T>(PublishContext<T> context)
        where T : class
    {
        _telemetry.TryWrite(new ProducedTelemetryEvent(
            _busName,
            _endpointName,
            context.DestinationAddress,
            context.ConversationId,
            TypeCache<T>.ShortName,
            true));

        return Task.CompletedTask;
    }

    public Task PublishFault<T>(PublishContext<T> context, Exception exception)
        where T : class
    {
        _telemetry.TryWrite(new FaultTelemetryEvent(_busName, _endpointName));
        return Task.CompletedTask;
    }
}
