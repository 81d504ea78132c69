/*
 * Builds serializable snapshots of a bus's metadata. BusModel reads a BusMetadata once in its
 * constructor and turns timestamps and the host address into strings. It wraps capabilities, host
 * and, optionally, endpoints in their own model records. The init-only properties let callers
 * derive altered copies with with-expressions.
 */
namespace MassTransit.AspNetCore.Models;

using System.Collections.Generic;
using System.Linq;
using Metadata;


public record BusModel
{
    public BusModel(BusMetadata metadata, bool full = true)
    {
        BusName = metadata.BusName;
        // The round-trip "O" format keeps full precision and time-zone information, so clients can
        // parse the string back to the same instant.
        Created = metadata.Created.ToString("O");
        // Configured and Started are nullable, and the null-conditional keeps them null rather
        // than producing a string when the bus has not reached that stage.
        Configured = metadata.Configured?.ToString("O");
        Started = metadata.Started?.ToString("O");

        HostAddress = metadata.HostAddress?.ToString();
        // The dictionary is assigned, not copied, so the model shares the metadata's instance.
        HostProperties = metadata.HostProperties;

        Capabilities = new BusCapabilitiesModel(metadata.Capabilities);

        Host = new HostModel(metadata.Host);

        // When full is false, Endpoints stays null, which gives a lighter summary without the
        // per-endpoint list.
        if(full)
            Endpoints = metadata.Endpoints.Select(x => new EndpointModel(x)).ToList();
    }

    public string BusName { get; init; }
    public string Created { get; init; }
    public string Configured { get; init; }
    public string Started { get; init; }
    public string HostAddress { get; init; }
    public IReadOnlyDictionary<string, string> HostProperties { get; init; }
    public BusCapabilitiesModel Capabilities { get; init; }

    public HostModel Host { get; init; }

    public List<EndpointModel> Endpoints { get; init; }
}


public record BusCapabilitiesModel
{
    /// <summary>
    /// Each capability flag and label is taken from BusMetadataCapabilities one-to-one, with no
    /// transformation.
    /// </summary>
    public BusCapabilitiesModel(BusMetadataCapabilities capabilities)
    {
        QueueMetadata = capabilities.QueueMetadata;
        SourceMetadata = capabilities.SourceMetadata;
        SubscriptionMetadata = capabilities.SubscriptionMetadata;
        SourceLabel = capabilities.SourceLabel;
        SourcesLabel = capabilities.SourcesLabel;
        SubscriptionLabel = capabilities.SubscriptionLabel;
        SubscriptionsLabel = capabilities.SubscriptionsLabel;

        MessageMetadata = capabilities.MessageMetadata;

        QueuePurge = capabilities.QueuePurge;
        MessageSummary = capabilities.MessageSummary;
        MessageRequeue = capabilities.MessageRequeue;
        BulkMessageRequeue = capabilities.BulkMessageRequeue;
        MessageArchive = capabilities.MessageArchive;
        Jobs = capabilities.Jobs;
        Metrics = capabilities.Metrics;
        Flow = capabilities.Flow;
        StateMachineGraph = capabilities.StateMachineGraph;
    }

    public bool QueueMetadata { get; init; }
    public bool SourceMetadata { get; init; }
    public bool SubscriptionMetadata { get; init; }
    public string SourceLabel { get; init; }
    public string SourcesLabel { get; init; }
    public string SubscriptionLabel { get; init; }
    public string SubscriptionsLabel { get; init; }

    public bool MessageMetadata { get; init; }

    public bool QueuePurge { get; init; }
    public bool MessageSummary { get; init; }
    public bool MessageRequeue { get; init; }

    public bool BulkMessageRequeue { get; init; }
    public bool MessageArchive { get; init; }
    public bool Jobs { get; init; }
    public bool Metrics { get; init; }
    public bool Flow { get; init; }
    public bool StateMachineGraph { get; init; }
}
