/*
 * Turns receive and consume notifications for one endpoint into telemetry events. PostReceive
 * records a received message and ReceiveFault a fault. PostConsume and ConsumeFault write the same
 * consumed event and differ only in its final fault flag; the event carries the duration, sent
 * time, input, source and destination addresses, conversation and message type. The component's
 * category comes from the map the factory built, looked up by the consumer type name normalized
 * the same way.
 */
using MassTransit.Internals;


namespace MassTransit.AspNetCore.Services;

public class MetricsReceiveObserver :
    IReceiveObserver
{
    private readonly string _busName;
    /// <summary>
    /// Supplied by the factory with a case-insensitive comparer, keyed by short type names. It is
    /// only read here.
    /// </summary>
    private readonly Dictionary<string, string> _componentCategories;
    private readonly string _endpointName;
    private readonly IDashboardTelemetrySink _telemetry;

    public MetricsReceiveObserver(
        IDashboardTelemetrySink telemetry,
        string busName,
        string endpointName,
        Dictionary<string, string> componentCategories)
    {
        _telemetry = telemetry;
        _busName = busName;
        _endpointName = endpointName;
        _componentCategories = componentCategories;
    }

    public Task PreReceive(ReceiveContext context)
    {
        return Task.CompletedTask;
    }

    public Task PostReceive(ReceiveContext context)
    {
        _telemetry.TryWrite(new ReceivedTelemetryEvent(_busName, _endpointName));
        return Task.CompletedTask;
    }

    public Task PostConsume<T>(ConsumeContext<T> context, TimeSpan duration, string consumerType)
        where T : class
    {
        // Normalizing first makes the key match the factory's keys: "My.App.OrderConsumer" is
        // looked up as "OrderConsumer". A type missing from the map gets category "unknown".
        var normalizedType = NormalizeTypeName(consumerType);
        var category = _componentCategories.TryGetValue(normalizedType, out var mapped)
            ? mapped
            : "unknown";

        _telemetry.TryWrite(new ConsumedTelemetryEvent(
            _busName,
            _endpointName,
            normalizedType,
            category,
            duration,
            context.SentTime,
            context.ReceiveContext.InputAddress,
            context.SourceAddress,
            context.DestinationAddress,
            context.ConversationId,
            TypeCache<T>.ShortName,
            false));

        return Task.CompletedTask;
    }

    public Task ConsumeFault<T>(ConsumeContext<T> context, TimeSpan duration, string consumerType, Exception exception)
        where T : class
    {
        var normalizedType = NormalizeTypeName(consumerType);
        var category = _componentCategories.TryGetValue(normalizedType, out var mapped)
            ? mapped
            : "unknown";

        // Only the fault flag records the failure; the exception itself is not passed on.
        _telemetry.TryWrite(new ConsumedTelemetryEvent(
            _busName,
            _endpointName,
            normalizedType,
            category,
            duration,
            context.SentTime,
            context.ReceiveContext.InputAddress,
            context.SourceAddress,
            context.DestinationAddress,
            context.ConversationId,
            TypeCache<T>.ShortName,
            true));

        return Task.CompletedTask;
    }

    public Task ReceiveFault(ReceiveContext context, Exception exception)
    {
        _telemetry.TryWrite(new FaultTelemetryEvent(_busName, _endpointName));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Must stay identical to the factory's NormalizeTypeName. If the two differ, lookups miss and
    /// every component is labelled "unknown".
    /// </summary>
    private static string NormalizeTypeName(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return "unknown";
        }

        var trimmed = typeName.Trim();

        var plus = trimmed.LastIndexOf('+');
        if (plus >= 0 && plus < trimmed.Length - 1)
        {
            trimmed = trimmed[(plus + 1)..];
        }

        var dot = trimmed.LastIndexOf('.');
        if (dot >= 0 && dot < trimmed.Length - 1)
        {
            trimmed = trimmed[(dot + 1)..];
        }

        return trimmed;
    }
}
