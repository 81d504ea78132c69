/*
 * Builds a display snapshot of one receive endpoint from its metadata. The constructor copies the
 * scalar settings, turns each collection of message types, consumers, job consumers, sagas, state
 * machines and activities into a list of models sorted by type name, and then sorts the input
 * address into a destination kind. The address must be copied first, because the parsing step
 * reads that property.
 */
using System;
using System.Linq;
using MassTransit.Metadata;


namespace MassTransit.AspNetCore.Models;

using System.Collections.Generic;


public record EndpointModel
{
    public EndpointModel(ReceiveEndpointMetadata metadata)
    {
        Name = metadata.Name;
        // A missing address becomes null here, and ParseDestination then maps null to "unknown".
        InputAddress = metadata.InputAddress?.ToString();
        PrefetchCount = metadata.PrefetchCount;
        ConcurrentMessageLimit = metadata.ConcurrentMessageLimit;
        IsStarted = metadata.IsStarted;

        // Ordering by type name keeps each list's order stable no matter how the source dictionary
        // enumerates.
        MessageTypes = metadata.MessageTypes.Values
            .OrderBy(x => x.TypeName)
            .Select(x => new MessageTypeModel(x))
            .ToList();
        Consumers = metadata.Consumers.Values
            .OrderBy(x => x.ConsumerTypeName)
            .Select(x => new ConsumerModel(x))
            .ToList();
        JobConsumers = metadata.JobConsumers.Values
            .OrderBy(x => x.ConsumerTypeName)
            .Select(x => new JobConsumerModel(x))
            .ToList();
        Sagas = metadata.Sagas.Values
            .OrderBy(x => x.SagaTypeName)
            .Select(x => new SagaModel(x))
            .ToList();
        SagaStateMachines = metadata.SagaStateMachines.Values
            .OrderBy(x => x.StateMachineTypeName)
            .Select(x => new SagaStateMachineModel(x))
            .ToList();
        // Activities are enumerated directly, not through Values, and both activity kinds map to
        // the same ActivityModel.
        ExecuteActivities = metadata.ExecuteActivities
            .OrderBy(x => x.ActivityTypeName)
            .Select(x => new ActivityModel(x))
            .ToList();
        CompensateActivities = metadata.CompensateActivities
            .OrderBy(x => x.ActivityTypeName)
            .Select(x => new ActivityModel(x))
            .ToList();

        (DestinationType, DestinationName, SourceName) = ParseDestination(InputAddress);
    }


    public string Name { get; init; } = string.Empty;
    public string? InputAddress { get; init; }
    public int? PrefetchCount { get; init; }
    public int? ConcurrentMessageLimit { get; init; }
    public bool IsStarted { get; init; }

    /// <summary>
    /// This default matches the fallback in ParseDestination, which the constructor always assigns
    /// over it.
    /// </summary>
    public string DestinationType { get; init; } = "unknown";

    public string? DestinationName { get; init; }

    public string? SourceName { get; init; }

    public List<MessageTypeModel> MessageTypes { get; init; } = [];

    public List<ConsumerModel> Consumers { get; init; } = [];

    public List<JobConsumerModel> JobConsumers { get; init; } = [];

    public List<SagaModel> Sagas { get; init; } = [];

    public List<SagaStateMachineModel> SagaStateMachines { get; init; } = [];

    public List<ActivityModel> ExecuteActivities { get; init; } = [];

    public List<ActivityModel> CompensateActivities { get; init; } = [];

    static (string DestinationType, string? DestinationName, string? SourceName) ParseDestination(string? inputAddress)
    {
        if (string.IsNullOrWhiteSpace(inputAddress) || !Uri.TryCreate(inputAddress, UriKind.Absolute, out Uri? uri))
            return ("unknown", null, null);

        var path = uri.AbsolutePath.Trim('/');
        if (string.IsNullOrWhiteSpace(path))
            return ("unknown", null, null);

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // FindIndex returns -1 when no segment matches, and that fails the index check below.
        var subscriptionIndex = Array.FindIndex(segments, x => x.Equals("Subscriptions", StringComparison.OrdinalIgnoreCase));
        // The Subscriptions segment needs a source before it and a name after it. If it comes
        // first or last, the address falls through and is treated as a queue.
        if (subscriptionIndex > 0 && subscriptionIndex < segments.Length - 1)
        {
            var source = string.Join('/', segments.Take(subscriptionIndex));
            var name = segments[subscriptionIndex + 1];
            return ("subscription", name, source);
        }

        // A queue is named by its last path segment, so any virtual host or prefix segments are
        // dropped.
        var queueName = segments[^1];
        return ("queue", queueName, null);
    }
}
