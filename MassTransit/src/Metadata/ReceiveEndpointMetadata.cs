/*
 * Describes one receive endpoint: its name, input address, prefetch and concurrency limits,
 * whether it is started, the live endpoint if there is one, its delivery counters, and everything
 * bound to it. Message types, consumers, job consumers, sagas and state machines are keyed by
 * Type, so each type appears once. Handlers and activities are kept in lists and can repeat.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


public class ReceiveEndpointMetadata
{
    public string Name { get; set; }
    public Uri InputAddress { get; set; }
    public int? PrefetchCount { get; set; }
    public int? ConcurrentMessageLimit { get; set; }
    /// <summary>
    /// BusHealthCheck judges an endpoint healthy from this flag alone.
    /// </summary>
    public bool IsStarted { get; set; }
    public IReceiveEndpoint? ReceiveEndpoint { get; set; }
    public long DeliveryCount { get; set; }
    public long ConcurrentDeliveryCount { get; set; }

    public Dictionary<Type, MessageMetadata> MessageTypes { get; } = new();
    public Dictionary<Type, ConsumerMetadata> Consumers { get; } = new();
    public Dictionary<Type, JobConsumerMetadata> JobConsumers { get; } = new();
    public Dictionary<Type, SagaMetadata> Sagas { get; } = new();
    public Dictionary<Type, SagaStateMachineMetadata> SagaStateMachines { get; } = new();
    public List<HandlerMetadata> Handlers { get; } = new();
    public List<ActivityMetadata> ExecuteActivities { get; } = new();
    public List<ActivityMetadata> CompensateActivities { get; } = new();
}
