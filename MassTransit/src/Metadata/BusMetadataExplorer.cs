/*
 * Keeps metadata for each configured bus and answers lookups for the transport and job explorers
 * that go with it. AddBus must run for a bus before anything can be found for it: it stores a
 * BusMetadata and the registration context under the bus type, and connects observers that fill in
 * that metadata as the bus and its endpoints are configured. Transport explorers are fetched
 * lazily from each context's bound values and then cached. The job explorer is shared by all
 * buses. Reading Buses first refreshes every bus's capability flags.
 */
namespace MassTransit.Metadata;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using DependencyInjection;
using Logging;


public class BusMetadataExplorer :
    IBusMetadataExplorer
{
    /// <summary>
    /// Keyed by bus type, so adding the same bus type again replaces its earlier entries.
    /// </summary>
    private readonly Dictionary<Type, BusMetadata> _buses = new();
    private readonly Dictionary<Type, IBusRegistrationContext> _contexts = new();
    private readonly Dictionary<Type, ITransportMetadataExplorer> _transportMetadataExplorers = new();
    /// <summary>
    /// Only a non-null result is cached, so a failed lookup is tried again on the next call.
    /// </summary>
    private IJobMetadataExplorer? _jobMetadataExplorer;

    public IEnumerable<BusMetadata> Buses
    {
        get
        {
            // Reading this property has side effects: it rewrites the capabilities of every stored
            // bus before returning them.
            RefreshBusCapabilities();

            return _buses.Values.OrderBy(x => x.Created);
        }
    }

    /// <summary>
    /// Yields the earliest created bus after a refresh, or the default value when no bus was added.
    /// </summary>
    public BusMetadata GetBusMetadata() => Buses.FirstOrDefault();

    public ITransportMetadataExplorer? GetTransportMetadataExplorer(string? busName = null)
    {
        if (string.IsNullOrWhiteSpace(busName))
        {
            // With no name given, buses are tried in creation order, and the first one that has a
            // transport explorer wins. Buses without an explorer are skipped.
            return _buses.Values.OrderBy(x => x.Created).Select(x => x.BusType).Select(x => TryGetTransportMetadataExplorer(x, out var explorer) ? explorer : null)
                .Where(x => x != null).FirstOrDefault();
        }

        return _buses.Values.Where(x => x.BusName == busName).Select(x => x.BusType).Select(x => TryGetTransportMetadataExplorer(x, out var explorer) ? explorer : null)
            .Where(x => x != null).FirstOrDefault();
    }

    /// <summary>
    /// One job explorer serves every bus, so the name does not change the result.
    /// </summary>
    public IJobMetadataExplorer? GetJobMetadataExplorer(string? busName = null) => ResolveJobMetadataExplorer();

    public bool TryGetJobMetadataExplorer(string busName, [NotNullWhen(true)] out IJobMetadataExplorer? explorer)
    {
        explorer = null;
        // A blank name fails at once, without resolving anything.
        if (string.IsNullOrWhiteSpace(busName))
            return false;

        explorer = ResolveJobMetadataExplorer();

        return explorer is not null;
    }

    public bool TryGetJobMetadataExplorer(Type busType, [NotNullWhen(true)] out IJobMetadataExplorer? explorer)
    {
        explorer = ResolveJobMetadataExplorer();

        return explorer is not null;
    }

    public bool TryGetTransportMetadataExplorer(string busName, [NotNullWhen(true)] out ITransportMetadataExplorer? explorer)
    {
        explorer = null;
        if (string.IsNullOrWhiteSpace(busName))
            return false;

        // Matches against the formatted names that AddBus produces, taking the first match in
        // dictionary order.
        var busType = _buses.Values.FirstOrDefault(x => x.BusName == busName)?.BusType;

        return busType is not null && TryGetTransportMetadataExplorer(busType, out explorer);
    }

    public bool TryGetTransportMetadataExplorer(Type busType, [NotNullWhen(true)] out ITransportMetadataExplorer? explorer)
    {
        if (_transportMetadataExplorers.TryGetValue(busType, out var value))
        {
            explorer = value;
            return true;
        }

        if (_contexts.TryGetValue(busType, out var context))
        {
            // A null bound value is not cached, so the context is asked again on each call until
            // it provides one.
            value = context.GetBoundValue<ITransportMetadataExplorer>(busType);
            if (value is not null)
            {
                _transportMetadataExplorers[busType] = value;
                explorer = value;
                return true;
            }
        }

        explorer = null;
        return false;
    }

    public void AddBus<T>(T configurator, IBusRegistrationContext context)
        where T : IBusFactoryConfigurator
    {
        var (busType, busName) = GetBusTypeAndName(context);

        var busMetadata = new BusMetadata(busType, busName);
        _buses[busType] = busMetadata;
        _contexts[busType] = context;


        // These observers fill busMetadata in place, so later reads see endpoints and state added
        // during configuration.
        var busObserver = new MetadataBusObserver(busMetadata);
        configurator.ConnectBusObserver(busObserver);

        // The metrics factory is optional and stays null when it is not registered.
        IEndpointMetricsObserverFactory? metricsFactory = context.GetService(typeof(IEndpointMetricsObserverFactory)) as IEndpointMetricsObserverFactory;
        var endpointConfigurationObserver = new MetadataEndpointConfigurationObserver(busMetadata, metricsFactory);
        configurator.ConnectEndpointConfigurationObserver(endpointConfigurationObserver);
    }

    private static (Type busType, string busName) GetBusTypeAndName(IBusRegistrationContext context)
    {
        var busType = context.GetBusType();
        var busName = FormatBusName(busType);

        return (busType, busName);
    }

    static string FormatBusName(Type busType)
    {
        var busTypeName = busType.Name;
        // Drops a leading interface "I" only when an uppercase letter follows it, so "ISecondBus"
        // becomes "SecondBus" while "Index" is kept, before the kebab-case formatter sanitizes the
        // name.
        busTypeName = busTypeName.Length >= 2 && busTypeName[0] == 'I' && char.IsUpper(busTypeName[1]) ? busTypeName[1..] : busTypeName;

        return KebabCaseEndpointNameFormatter.Instance.SanitizeName(busTypeName);
    }

    IJobMetadataExplorer? ResolveJobMetadataExplorer()
    {
        if (_jobMetadataExplorer is not null)
            return _jobMetadataExplorer;

        // Asks each registration context in dictionary order and keeps the first job explorer
        // found.
        _jobMetadataExplorer = _contexts.Values
            .Select(context => context.GetService(typeof(IJobMetadataExplorer)) as IJobMetadataExplorer)
            .Where(x => x is not null)
            .FirstOrDefault();

        return _jobMetadataExplorer;
    }

    void RefreshBusCapabilities()
    {
        foreach (var busMetadata in _buses.Values)
        {
            // A bus without a transport explorer keeps whatever transport capabilities it already
            // had.
            if (TryGetTransportMetadataExplorer(busMetadata.BusType, out var explorer))
            {
                var transportCapabilities = explorer.GetCapabilities();

                busMetadata.Capabilities.QueueMetadata = transportCapabilities.QueueMetadata;
                busMetadata.Capabilities.SourceMetadata = transportCapabilities.SourceMetadata;
                busMetadata.Capabilities.SubscriptionMetadata = transportCapabilities.SubscriptionMetadata;
                busMetadata.Capabilities.SourceLabel = transportCapabilities.SourceLabel;
                busMetadata.Capabilities.SourcesLabel = transportCapabilities.SourcesLabel;
                busMetadata.Capabilities.SubscriptionLabel = transportCapabilities.SubscriptionLabel;
                busMetadata.Capabilities.SubscriptionsLabel = transportCapabilities.SubscriptionsLabel;
                busMetadata.Capabilities.MessageMetadata = transportCapabilities.MessageMetadata;
                busMetadata.Capabilities.QueuePurge = transportCapabilities.QueuePurge;
                busMetadata.Capabilities.MessageSummary = transportCapabilities.MessageSummary;
                busMetadata.Capabilities.MessageRequeue = transportCapabilities.MessageRequeue;
                busMetadata.Capabilities.BulkMessageRequeue = transportCapabilities.BulkMessageRequeue;
                busMetadata.Capabilities.MessageArchive = transportCapabilities.MessageArchive;
            }

            // Jobs becomes true for every bus once any context supplies a job explorer, even if
            // that bus has no job consumers.
            busMetadata.Capabilities.Jobs = busMetadata.Endpoints.Any(x => x.JobConsumers.Count > 0) || ResolveJobMetadataExplorer() is not null;

            // This flag is recomputed from the current endpoints on every refresh.
            busMetadata.Capabilities.StateMachineGraph = busMetadata.Endpoints.Any(x => x.SagaStateMachines.Count > 0);
        }
    }
}
