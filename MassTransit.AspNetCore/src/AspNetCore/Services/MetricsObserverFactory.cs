/*
 * Creates the metrics observers for one receive endpoint, tagging each with the bus name and
 * endpoint name so every event it writes to the shared telemetry sink is tied to that endpoint.
 * All three observers write to the single sink given to the constructor. Only the receive observer
 * also gets a category map, built here from the endpoint's registered components and keyed by
 * short type name, which it uses to label each consumed message.
 */
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Services;

public class MetricsObserverFactory :
    IEndpointMetricsObserverFactory
{
    private readonly IDashboardTelemetrySink _telemetry;

    public MetricsObserverFactory(IDashboardTelemetrySink telemetry)
    {
        _telemetry = telemetry;
    }

    public IReceiveObserver CreateReceiveObserver(BusMetadata bus, ReceiveEndpointMetadata endpoint)
    {
        return new MetricsReceiveObserver(_telemetry, bus.BusName, endpoint.Name, BuildCategories(endpoint));
    }

    public IPublishObserver CreatePublishObserver(BusMetadata bus, ReceiveEndpointMetadata endpoint)
    {
        return new MetricsPublishObserver(_telemetry, bus.BusName, endpoint.Name);
    }

    public ISendObserver CreateSendObserver(BusMetadata bus, ReceiveEndpointMetadata endpoint)
    {
        return new MetricsSendObserver(_telemetry, bus.BusName, endpoint.Name);
    }

    /// <summary>
    /// Later loops overwrite earlier entries, so a short name registered under two kinds keeps the
    /// last one: a type listed as both a consumer and a saga ends as "saga". The case-insensitive
    /// comparer makes "OrderConsumer" and "orderconsumer" the same key.
    /// </summary>
    private static Dictionary<string, string> BuildCategories(ReceiveEndpointMetadata endpoint)
    {
        var categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in endpoint.Consumers.Values)
        {
            categories[NormalizeTypeName(m.ConsumerTypeName)] = "consumer";
        }

        foreach (var m in endpoint.JobConsumers.Values)
        {
            categories[NormalizeTypeName(m.ConsumerTypeName)] = "job-consumer";
        }

        foreach (var m in endpoint.Sagas.Values)
        {
            categories[NormalizeTypeName(m.SagaTypeName)] = "saga";
        }

        foreach (var m in endpoint.SagaStateMachines.Values)
        {
            // Both the state machine type and its instance type are mapped, so a consumer type
            // reported under either name resolves to "state-machine".
            categories[NormalizeTypeName(m.StateMachineTypeName)] = "state-machine";
            categories[NormalizeTypeName(m.InstanceTypeName)] = "state-machine";
        }

        foreach (var m in endpoint.ExecuteActivities)
        {
            categories[NormalizeTypeName(m.ActivityTypeName)] = "execute-activity";
        }

        foreach (var m in endpoint.CompensateActivities)
        {
            categories[NormalizeTypeName(m.ActivityTypeName)] = "compensate-activity";
        }

        return categories;
    }

    /// <summary>
    /// Strips nesting and namespace: "My.App.Outer+Inner" becomes "Inner", and
    /// "My.App.OrderConsumer" becomes "OrderConsumer". A separator at the very end is kept, so
    /// "Foo." stays "Foo.". Null or blank input yields "unknown". The receive observer has the same
    /// rules, which its lookups need to find these keys.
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
