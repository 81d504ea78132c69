/*
 * Serves bus transport metadata and fault handling through a per-bus transport explorer, which it
 * asks the injected bus metadata explorer for on each call. Read methods clamp paging to at least
 * 1. When no explorer exists for the bus, they answer with an empty page, graph, summary or null,
 * while action methods throw instead. Features the explorer lacks are built in memory:
 * ReadAllPages drains a paged call in 500-item batches, and subscription filtering, fault grouping
 * and the topology graph are then filtered, grouped and paged locally. Fault work parses JSON
 * header maps and hands off to optional explorer interfaces for grouping, bulk requeue and
 * per-message purge when the explorer implements them.
 */
using MassTransit.AspNetCore.Contracts;
using MassTransit.Metadata;
using System.Text.Json;

namespace MassTransit.AspNetCore.Services;

public class MassTransitQueueService : IQueueService
{
    /// <summary>
    /// Holds the buses and their endpoints; every method resolves the transport explorer for the
    /// requested bus through it at call time instead of keeping one.
    /// </summary>
    private readonly IBusMetadataExplorer _metadataExplorer;

    public MassTransitQueueService(IBusMetadataExplorer metadataExplorer)
    {
        _metadataExplorer = metadataExplorer;
    }

    /// <summary>
    /// The explorer does the paging with the clamped values, and the result echoes those values, so
    /// page 0 with size -5 comes back as page 1, size 1.
    /// </summary>
    public async Task<PaginatedResult<QueueMetadata>> GetQueues(int page = 1, int pageSize = 20, string? busName = null, CancellationToken cancellationToken = default)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Max(pageSize, 1);

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        // A null explorer means no transport metadata for this bus; reads return an empty page
        // rather than throwing.
        if (explorer is null)
        {
            return new PaginatedResult<QueueMetadata>
            {
                Page = page,
                PageSize = pageSize,
                TotalCount = 0,
                Items = []
            };
        }

        var metadata = await explorer.GetQueues(page, pageSize, cancellationToken).ConfigureAwait(false);

        return new PaginatedResult<QueueMetadata>
        {
            Page = page,
            PageSize = pageSize,
            TotalCount = metadata.TotalCount,
            Items = metadata.Items.ToList(),
        };
    }

    /// <summary>
    /// The name is checked before the explorer is resolved, so a blank name throws even for a bus
    /// with no explorer; a missing explorer yields null.
    /// </summary>
    public async Task<QueueMetadata?> GetQueue(string queueName, string? busName = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
            return null;

        return await explorer.GetQueue(queueName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same flow as GetQueues: clamp, resolve the explorer, let it page, and echo the clamped
    /// paging values.
    /// </summary>
    public async Task<PaginatedResult<SourceMetadata>> GetSources(int page = 1, int pageSize = 20, string? busName = null, CancellationToken cancellationToken = default)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Max(pageSize, 1);

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
        {
            return new PaginatedResult<SourceMetadata>
            {
                Page = page,
                PageSize = pageSize,
                TotalCount = 0,
                Items = []
            };
        }

        var metadata = await explorer.GetSources(page, pageSize, cancellationToken).ConfigureAwait(false);

        return new PaginatedResult<SourceMetadata>
        {
            Page = page,
            PageSize = pageSize,
            TotalCount = metadata.TotalCount,
            Items = metadata.Items.ToList(),
        };
    }

    /// <summary>
    /// Mirrors GetQueue: a blank name throws first, and a missing explorer yields null.
    /// </summary>
    public async Task<SourceMetadata?> GetSource(string sourceName, string? busName = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(sourceName));

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
            return null;

        return await explorer.GetSource(sourceName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passing null filters sends the call down the explorer-paged path of the filtering overload.
    /// </summary>
    public async Task<PaginatedResult<SubscriptionMetadata>> GetSubscriptions(int page = 1, int pageSize = 20, string? busName = null, CancellationToken cancellationToken = default)
    {
        return await GetSubscriptions(null, null, page, pageSize, busName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Filters are case-insensitive substring matches, and local paging applies only when at least
    /// one filter is set.
    /// </summary>
    public async Task<PaginatedResult<SubscriptionMetadata>> GetSubscriptions(string? sourceName, string? subscriptionName, int page = 1, int pageSize = 20, string? busName = null, CancellationToken cancellationToken = default)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Max(pageSize, 1);

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
        {
            return new PaginatedResult<SubscriptionMetadata>
            {
                Page = page,
                PageSize = pageSize,
                TotalCount = 0,
                Items = []
            };
        }

        var hasSourceFilter = !string.IsNullOrWhiteSpace(sourceName);
        var hasSubscriptionFilter = !string.IsNullOrWhiteSpace(subscriptionName);
        // A whitespace-only filter counts as absent, so with both absent the explorer pages
        // directly and reports its own total.
        if (!hasSourceFilter && !hasSubscriptionFilter)
        {
            var metadata = await explorer.GetSubscriptions(page, pageSize, cancellationToken).ConfigureAwait(false);

            return new PaginatedResult<SubscriptionMetadata>
            {
                Page = page,
                PageSize = pageSize,
                TotalCount = metadata.TotalCount,
                Items = metadata.Items.ToList(),
            };
        }

        // Filtering needs every subscription, so all pages are read before any filter runs; the
        // cost follows the total subscription count, not the requested page.
        var allSubscriptions = await ReadAllPages(
                (currentPage, currentPageSize, token) => explorer.GetSubscriptions(currentPage, currentPageSize, token),
                x => x.TotalCount,
                x => x.Items,
                cancellationToken)
            .ConfigureAwait(false);

        IEnumerable<SubscriptionMetadata> filtered = allSubscriptions;

        // Substring match on SourceName, so a filter of "ord" matches "Orders".
        if (hasSourceFilter)
            filtered = filtered.Where(x => x.SourceName.Contains(sourceName!, StringComparison.OrdinalIgnoreCase));

        if (hasSubscriptionFilter)
        {
            // DestinationName stands in only when SubscriptionName is null; an empty
            // SubscriptionName is still the value matched.
            filtered = filtered.Where(x =>
                (x.SubscriptionName ?? x.DestinationName)
                .Contains(subscriptionName!, StringComparison.OrdinalIgnoreCase));
        }

        // The filtered set is materialized once so that the total and the page slice agree, and
        // TotalCount reports matches only. For 45 matches with page 3 and size 20, the slice skips
        // 40 items and returns 5.
        var filteredList = filtered.ToList();
        var pagedItems = filteredList
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        return new PaginatedResult<SubscriptionMetadata>
        {
            Page = page,
            PageSize = pageSize,
            TotalCount = filteredList.Count,
            Items = pagedItems,
        };
    }

    /// <summary>
    /// The queue name is checked before paging is clamped and before the explorer is looked up, so
    /// a blank name throws in every case.
    /// </summary>
    public async Task<PaginatedResult<SubscriptionMetadata>> GetQueueSubscriptions(string queueName, int page = 1, int pageSize = 20, string? busName = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));

        page = Math.Max(page, 1);
        pageSize = Math.Max(pageSize, 1);

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
        {
            return new PaginatedResult<SubscriptionMetadata>
            {
                Page = page,
                PageSize = pageSize,
                TotalCount = 0,
                Items = []
            };
        }

        var metadata = await explorer.GetQueueSubscriptions(queueName, page, pageSize, cancellationToken).ConfigureAwait(false);

        return new PaginatedResult<SubscriptionMetadata>
        {
            Page = page,
            PageSize = pageSize,
            TotalCount = metadata.TotalCount,
            Items = metadata.Items.ToList(),
        };
    }

    /// <summary>
    /// Builds a deduplicated graph from every source, queue and subscription. Nodes are typed
    /// "source", "queue" or "subscription", and edges are typed "binding", "subscription" or
    /// "forward". Node ids carry a type prefix, so a source and a queue with the same name stay
    /// distinct.
    /// </summary>
    public async Task<TopologyGraphResponse> GetTopologyGraph(string? busName = null, CancellationToken cancellationToken = default)
    {
        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
        {
            return new TopologyGraphResponse
            {
                BusName = busName ?? string.Empty,
                Nodes = [],
                Edges = [],
            };
        }

        // The three full reads run one after another; each one drains every page before the next
        // begins.
        var sources = await ReadAllPages(
                (page, pageSize, token) => explorer.GetSources(page, pageSize, token),
                x => x.TotalCount,
                x => x.Items,
                cancellationToken)
            .ConfigureAwait(false);

        var queues = await ReadAllPages(
                (page, pageSize, token) => explorer.GetQueues(page, pageSize, token),
                x => x.TotalCount,
                x => x.Items,
                cancellationToken)
            .ConfigureAwait(false);

        var subscriptions = await ReadAllPages(
                (page, pageSize, token) => explorer.GetSubscriptions(page, pageSize, token),
                x => x.TotalCount,
                x => x.Items,
                cancellationToken)
            .ConfigureAwait(false);

        // Every map ignores case, so "queue:Orders" and "queue:orders" are a single node, and
        // their edges count together.
        var nodes = new Dictionary<string, TopologyGraphNodeResponse>(StringComparer.OrdinalIgnoreCase);
        var edges = new Dictionary<string, TopologyGraphEdgeResponse>(StringComparer.OrdinalIgnoreCase);
        var inboundByNode = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var outboundByNode = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Names are trimmed to match the labels that AddNode is given. Names that differ only in
        // case or surrounding spaces keep the first source's type, as ToDictionary throws on a
        // repeated key.
        var sourceTypeByName = sources
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceName))
            .DistinctBy(x => NormalizeGroupValue(x.SourceName, string.Empty), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => NormalizeGroupValue(x.SourceName, string.Empty), x => x.SourceType, StringComparer.OrdinalIgnoreCase);

        // The first insertion wins: a repeated id returns the stored id, so callers always use the
        // casing of the node already present. The source type is looked up by label and is kept
        // only on source nodes.
        string AddNode(string id, string label, string type)
        {
            if (nodes.TryGetValue(id, out var existing))
                return existing.Id;

            sourceTypeByName.TryGetValue(label, out var sourceType);

            nodes[id] = new TopologyGraphNodeResponse
            {
                Id = id,
                Label = label,
                Type = type,
                SourceType = type == "source" ? sourceType : null,
                Count = 0,
            };

            return id;
        }

        // Endpoints are mapped to their stored node ids so that edge ids and counters use one
        // casing; an id with no node yet is used exactly as given.
        void AddEdge(string source, string target, string type)
        {
            if (nodes.TryGetValue(source, out var sourceNode))
                source = sourceNode.Id;

            if (nodes.TryGetValue(target, out var targetNode))
                target = targetNode.Id;

            // Blank endpoints and self-loops are dropped, for example an exchange bound to itself,
            // which would otherwise inflate both of its counters.
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target) || string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                return;

            // The edge id includes the type, so one node pair can hold edges of different types,
            // while a repeated binding of the same type is stored once.
            var edgeId = $"{type}:{source}->{target}";
            if (edges.ContainsKey(edgeId))
                return;

            edges[edgeId] = new TopologyGraphEdgeResponse
            {
                Id = edgeId,
                Source = source,
                Target = target,
                Type = type,
            };

            // Counters grow only for newly stored edges, so node counts reflect distinct edges,
            // not raw subscription rows.
            outboundByNode[source] = outboundByNode.TryGetValue(source, out var outCount) ? outCount + 1 : 1;
            inboundByNode[target] = inboundByNode.TryGetValue(target, out var inCount) ? inCount + 1 : 1;
        }

        // Sources come first so their nodes take the casing of the sources list. The "(default)"
        // source gets no node here, and subscriptions from it are skipped below.
        foreach (var source in sources)
        {
            var sourceName = NormalizeGroupValue(source.SourceName, "(unknown source)");
            if (IsDefaultSource(sourceName))
                continue;

            AddNode(BuildSourceId(sourceName), sourceName, "source");
        }

        // Every queue becomes a node, including ones without a name, which all collapse into one
        // "(unknown queue)" node.
        foreach (var queue in queues)
        {
            var queueName = NormalizeGroupValue(queue.QueueName, "(unknown queue)");
            AddNode(BuildQueueId(queueName), queueName, "queue");
        }

        // These sets decide what a bare destination name refers to. Blank names are left out so
        // they never match, and the default source is left out so nothing forwards to it.
        var queueNameLookup = new HashSet<string>(queues.Select(x => NormalizeGroupValue(x.QueueName, string.Empty)).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
        var sourceNameLookup = new HashSet<string>(sources.Select(x => NormalizeGroupValue(x.SourceName, string.Empty)).Where(x => !string.IsNullOrWhiteSpace(x)).Where(x => !IsDefaultSource(x)), StringComparer.OrdinalIgnoreCase);

        foreach (var subscription in subscriptions)
        {
            // Subscriptions with a blank source name attach to one shared "(unknown source)" node.
            var sourceName = NormalizeGroupValue(subscription.SourceName, "(unknown source)");
            if (IsDefaultSource(sourceName))
                continue;

            // The source node is created here when the sources list did not include it, so every
            // binding has a start node.
            var sourceId = AddNode(BuildSourceId(sourceName), sourceName, "source");

            // Lowercased and trimmed, so " Queue " selects the "queue" branch.
            var destinationType = NormalizeDestinationType(subscription.DestinationType);
            var destinationName = NormalizeGroupValue(subscription.DestinationName, string.Empty);
            var subscriptionName = NormalizeGroupValue(subscription.SubscriptionName, string.Empty);
            var routingKey = NormalizeGroupValue(subscription.RoutingKey, string.Empty);

            if (destinationType == "queue")
            {
                // The destination name is preferred, with the subscription name as fallback; when
                // both are blank, no node or edge is made.
                var queueName = NormalizeGroupValue(destinationName, subscriptionName);
                if (string.IsNullOrWhiteSpace(queueName))
                    continue;

                var queueId = AddNode(BuildQueueId(queueName), queueName, "queue");
                AddEdge(sourceId, queueId, "binding");
                continue;
            }

            // Exchange and topic destinations are other source nodes, which gives a
            // source-to-source binding; a target that is blank or the default source is skipped.
            if (destinationType is "exchange" or "topic")
            {
                var targetSourceName = NormalizeGroupValue(destinationName, subscriptionName);
                if (string.IsNullOrWhiteSpace(targetSourceName) || IsDefaultSource(targetSourceName))
                    continue;

                var targetId = AddNode(BuildSourceId(targetSourceName), targetSourceName, "source");
                AddEdge(sourceId, targetId, "binding");
                continue;
            }

            // Any other type, including an empty one, is resolved by name: a listed queue wins,
            // and otherwise the name becomes a source node even when no source of that name was
            // listed.
            if (destinationType != "subscription")
            {
                if (string.IsNullOrWhiteSpace(destinationName))
                    continue;

                if (queueNameLookup.Contains(destinationName))
                {
                    var fallbackQueueId = AddNode(BuildQueueId(destinationName), destinationName, "queue");
                    AddEdge(sourceId, fallbackQueueId, "binding");
                }
                else
                {
                    var fallbackSourceId = AddNode(BuildSourceId(destinationName), destinationName, "source");
                    AddEdge(sourceId, fallbackSourceId, "binding");
                }

                continue;
            }

            // The label comes from the subscription name, then the destination name, then the
            // routing key, then "(subscription)". For example, an empty subscription name with
            // destination "billing" gives the label "billing".
            var subscriptionNodeName = !string.IsNullOrWhiteSpace(subscriptionName)
                ? subscriptionName
                : !string.IsNullOrWhiteSpace(destinationName)
                    ? destinationName
                    : string.IsNullOrWhiteSpace(routingKey)
                        ? "(subscription)"
                        : routingKey;

            // The id joins source, label, destination and routing key, so equal labels under
            // different sources stay separate nodes. For example, source "orders" with label and
            // destination "billing" and no key gives "subscription:orders:billing:billing:".
            var subscriptionNodeId = AddNode(
                BuildSubscriptionId(sourceName, subscriptionNodeName, destinationName, routingKey),
                subscriptionNodeName,
                "subscription");

            AddEdge(sourceId, subscriptionNodeId, "subscription");

            // A forward edge needs a named destination. A known source is tried before a known
            // queue, and a name that is neither gets no forward edge.
            if (string.IsNullOrWhiteSpace(destinationName))
                continue;

            if (sourceNameLookup.Contains(destinationName))
            {
                var downstreamSourceId = AddNode(BuildSourceId(destinationName), destinationName, "source");
                AddEdge(subscriptionNodeId, downstreamSourceId, "forward");
                continue;
            }

            if (queueNameLookup.Contains(destinationName))
            {
                var downstreamQueueId = AddNode(BuildQueueId(destinationName), destinationName, "queue");
                AddEdge(subscriptionNodeId, downstreamQueueId, "forward");
            }
        }

        // A source counts its outbound edges and a queue its inbound edges; any other node takes
        // the larger of the two. A source with three bindings therefore shows 3.
        foreach (var node in nodes.Values)
        {
            var outbound = outboundByNode.TryGetValue(node.Id, out var outCount) ? outCount : 0;
            var inbound = inboundByNode.TryGetValue(node.Id, out var inCount) ? inCount : 0;

            node.Count = node.Type switch
            {
                "source" => outbound,
                "queue" => inbound,
                "subscription" => Math.Max(outbound, inbound),
                _ => Math.Max(outbound, inbound),
            };
        }

        // Without a bus name, the label falls back to the first registered bus, or to empty when
        // none is registered.
        var resolvedBusName = string.IsNullOrWhiteSpace(busName)
            ? _metadataExplorer.Buses.FirstOrDefault()?.BusName ?? string.Empty
            : busName;

        // Sorting by type then label, and by source then target, makes the output order
        // independent of dictionary insertion order.
        return new TopologyGraphResponse
        {
            BusName = resolvedBusName,
            Nodes = nodes.Values.OrderBy(x => x.Type, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase).ToList(),
            Edges = edges.Values.OrderBy(x => x.Source, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Target, StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    /// <summary>
    /// The explorer does the filtering and paging; this method clamps the paging values and then
    /// adjusts the delivery counts of the returned items.
    /// </summary>
    public async Task<PaginatedResult<TransportMessageMetadata>> GetMessages(string? queueName = null, string? queueType = null, int page = 1, int pageSize = 20, string? busName = null, CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Max(pageSize, 1);

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
        {
            return new PaginatedResult<TransportMessageMetadata>
            {
                Page = page,
                PageSize = pageSize,
                TotalCount = 0,
                Items = []
            };
        }

        var metadata = await explorer.GetMessages(queueName, queueType, page, pageSize, cancellationToken, filterSpecification).ConfigureAwait(false);
        var items = metadata.Items.ToList();
        // This changes DeliveryCount on the message objects returned by the explorer, not on
        // copies made here.
        ApplyEffectiveDeliveryCount(items);

        return new PaginatedResult<TransportMessageMetadata>
        {
            Page = page,
            PageSize = pageSize,
            TotalCount = metadata.TotalCount,
            Items = items,
        };
    }

    /// <summary>
    /// Same as GetMessages, except a queue name is required and is checked before anything else.
    /// </summary>
    public async Task<PaginatedResult<TransportMessageMetadata>> GetQueueMessages(string queueName, string? queueType = null, int page = 1, int pageSize = 20, string? busName = null, CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));

        page = Math.Max(page, 1);
        pageSize = Math.Max(pageSize, 1);

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
        {
            return new PaginatedResult<TransportMessageMetadata>
            {
                Page = page,
                PageSize = pageSize,
                TotalCount = 0,
                Items = []
            };
        }

        var metadata = await explorer.GetQueueMessages(queueName, queueType, page, pageSize, cancellationToken, filterSpecification).ConfigureAwait(false);
        var items = metadata.Items.ToList();
        ApplyEffectiveDeliveryCount(items);

        return new PaginatedResult<TransportMessageMetadata>
        {
            Page = page,
            PageSize = pageSize,
            TotalCount = metadata.TotalCount,
            Items = items,
        };
    }

    /// <summary>
    /// With no explorer, a default summary object is returned; otherwise a null queue name is
    /// passed to the explorer unchanged.
    /// </summary>
    public async Task<TransportMessageSummaryMetadata> GetMessageSummary(string? queueName = null, string? busName = null, CancellationToken cancellationToken = default)
    {
        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
            return new TransportMessageSummaryMetadata();

        return await explorer.GetMessageSummary(queueName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Native grouping is used when the explorer supports it. Otherwise fault messages are grouped
    /// in memory by queue, consumer, message type and exception type, and paged locally.
    /// </summary>
    public async Task<PaginatedResult<FaultGroupMetadata>> GetFaultGroups(FaultGroupFilterSpecification specification, string? busName = null, CancellationToken cancellationToken = default)
    {
        // A null specification becomes a default one, so its paging and scan values fall back to
        // that object's defaults.
        specification ??= new FaultGroupFilterSpecification();

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName);
        if (explorer is null)
        {
            return new PaginatedResult<FaultGroupMetadata>
            {
                Page = Math.Max(specification.Page, 1),
                PageSize = Math.Max(specification.PageSize, 1),
                TotalCount = 0,
                Items = []
            };
        }

        // The explorer's own grouping is preferred; the result still echoes the paging values
        // clamped to at least 1.
        if (explorer is IFaultGroupMetadataExplorer faultGroupExplorer)
        {
            var groupedResult = await faultGroupExplorer.GetFaultGroups(specification, cancellationToken).ConfigureAwait(false);

            return new PaginatedResult<FaultGroupMetadata>
            {
                Page = Math.Max(specification.Page, 1),
                PageSize = Math.Max(specification.PageSize, 1),
                TotalCount = groupedResult.TotalCount,
                Items = groupedResult.Items.ToList(),
            };
        }

        // The scan size is held to the range 100 to 5000, so 50 becomes 100 and 10000 becomes
        // 5000.
        var maxScanCount = Math.Clamp(specification.MaxScanCount, 100, 5000);
        // The scan cap is applied after every "error" message has been read, so it limits how many
        // messages are grouped, not how many are fetched.
        var faultMessages = await ReadMessagesByQueueType(explorer, "error", cancellationToken).ConfigureAwait(false);

        // The filters here are case-insensitive substring matches, unlike the exact matching used
        // by the requeue and purge paths. Group keys are trimmed, and missing values become
        // "(unknown)". Each group's sample is its first non-blank exception message. Groups are
        // ordered largest first, with newer faults first on ties.
        var grouped = faultMessages
            .Take(maxScanCount)
            .Select(message => new
            {
                Message = message,
                Metadata = ExtractFaultMetadata(message),
            })
            .Where(x => string.IsNullOrWhiteSpace(specification.QueueName) || ContainsIgnoreCase(x.Message.QueueName, specification.QueueName))
            .Where(x =>
                string.IsNullOrWhiteSpace(specification.MessageId)
                || ContainsIgnoreCase(x.Message.MessageId?.ToString(), specification.MessageId)
                || ContainsIgnoreCase(GetHeaderValue(x.Message, "MessageId"), specification.MessageId))
            .Where(x => string.IsNullOrWhiteSpace(specification.ConsumerType) || ContainsIgnoreCase(x.Metadata.ConsumerType, specification.ConsumerType!))
            .Where(x => string.IsNullOrWhiteSpace(specification.MessageType) || ContainsIgnoreCase(x.Metadata.MessageType, specification.MessageType!))
            .Where(x => string.IsNullOrWhiteSpace(specification.ExceptionType) || ContainsIgnoreCase(x.Metadata.ExceptionType, specification.ExceptionType!))
            .GroupBy(x => new
            {
                QueueName = NormalizeGroupValue(x.Message.QueueName),
                ConsumerType = NormalizeGroupValue(x.Metadata.ConsumerType),
                MessageType = NormalizeGroupValue(x.Metadata.MessageType),
                ExceptionType = NormalizeGroupValue(x.Metadata.ExceptionType),
            })
            .Select(group => new FaultGroupMetadata
            {
                QueueName = group.Key.QueueName,
                ConsumerType = group.Key.ConsumerType,
                MessageType = group.Key.MessageType,
                ExceptionType = group.Key.ExceptionType,
                SampleMessage = group.Select(x => x.Metadata.ExceptionMessage).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
                MessageCount = group.LongCount(),
                OldestEnqueueTime = group.Min(x => x.Message.EnqueueTime),
                NewestEnqueueTime = group.Max(x => x.Message.EnqueueTime),
            })
            .OrderByDescending(x => x.MessageCount)
            .ThenByDescending(x => x.NewestEnqueueTime)
            .ToList();

        // Paging is local to the grouped list; page 2 with size 25 skips the first 25 groups.
        var page = Math.Max(specification.Page, 1);
        var pageSize = Math.Max(specification.PageSize, 1);
        var skip = (page - 1) * pageSize;

        return new PaginatedResult<FaultGroupMetadata>
        {
            Page = page,
            PageSize = pageSize,
            TotalCount = grouped.Count,
            Items = grouped.Skip(skip).Take(pageSize).ToList(),
        };
    }

    /// <summary>
    /// Requeues the messages that match a fault-group specification. It uses whichever mechanism
    /// the explorer offers and returns the summed count reported by the explorer.
    /// </summary>
    public async Task<int> RequeueFaultGroup(FaultGroupActionSpecification specification, string? busName = null, CancellationToken cancellationToken = default)
    {
        // A null specification becomes a default one; a missing explorer throws, because an action
        // cannot return an empty result.
        specification ??= new FaultGroupActionSpecification();

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName)
                       ?? throw new InvalidOperationException("No transport metadata explorer is available for the selected bus");

        var maxScanCount = Math.Clamp(specification.MaxScanCount, 100, 5000);
        // Messages per action are held to the range 1 to 1000, so 0 becomes 1.
        var maxMessages = Math.Clamp(specification.MaxMessages, 1, 1000);

        // Without bulk support, a single delivery id is requeued directly, and the target queue
        // type is passed as given, even when blank.
        if (specification.MessageDeliveryId.HasValue && explorer is not ITransportMessageRequeueMetadataExplorer)
            return await explorer.RequeueMessage(specification.MessageDeliveryId.Value, specification.TargetQueueType, cancellationToken).ConfigureAwait(false);

        // Bulk support receives the clamped limits and an "error" source type default. These are
        // written back into the caller's specification object before the call.
        if (explorer is ITransportMessageRequeueMetadataExplorer requeueExplorer)
        {
            specification.MaxScanCount = maxScanCount;
            specification.MaxMessages = maxMessages;
            specification.QueueType = string.IsNullOrWhiteSpace(specification.QueueType)
                ? "error"
                : specification.QueueType;

            return await requeueExplorer.RequeueMessages(specification, cancellationToken).ConfigureAwait(false);
        }

        // The fallback scans and filters in memory, then requeues the matches one at a time.
        var matchedMessages = await GetMatchingMessages(explorer, specification, maxScanCount, cancellationToken).ConfigureAwait(false);

        // A blank target type means "queue" on this path only.
        var targetQueueType = string.IsNullOrWhiteSpace(specification.TargetQueueType)
            ? "queue"
            : specification.TargetQueueType;

        var requeueCount = 0;
        // Newest matches go first, up to the message limit. Only positive results are added, so a
        // zero or negative result from the explorer does not lower the count.
        foreach (var message in matchedMessages.OrderByDescending(x => x.EnqueueTime).Take(maxMessages))
        {
            var result = await explorer.RequeueMessage(message.MessageDeliveryId, targetQueueType, cancellationToken).ConfigureAwait(false);
            if (result > 0)
                requeueCount += result;
        }

        return requeueCount;
    }

    /// <summary>
    /// This method is not async, so a missing explorer or missing purge support throws directly to
    /// the caller instead of through the returned task.
    /// </summary>
    public Task<int> PurgeFaultGroup(FaultGroupActionSpecification specification, string? busName = null, CancellationToken cancellationToken = default)
    {
        specification ??= new FaultGroupActionSpecification();

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName)
                       ?? throw new InvalidOperationException("No transport metadata explorer is available for the selected bus");

        // Purge needs per-message delete support, and there is no in-memory alternative.
        if (explorer is not ITransportMessagePurgeMetadataExplorer messagePurgeExplorer)
            throw new InvalidOperationException("Fault group purge is not supported by this transport");

        var maxScanCount = Math.Clamp(specification.MaxScanCount, 100, 5000);
        var maxMessages = Math.Clamp(specification.MaxMessages, 1, 1000);

        // The scan still goes through the base explorer, while deletes go through the purge
        // interface, which is the same object cast.
        return PurgeMatchingMessages(messagePurgeExplorer, explorer, specification, maxScanCount, maxMessages, cancellationToken);
    }

    /// <summary>
    /// Resolves the explorer and requeues one delivery; a missing explorer throws.
    /// </summary>
    public async Task<int> RequeueMessage(long messageDeliveryId, string? busName = null, string targetQueueType = "queue", CancellationToken cancellationToken = default)
    {
        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName)
                       ?? throw new InvalidOperationException("No transport metadata explorer is available for the selected bus");

        return await explorer.RequeueMessage(messageDeliveryId, targetQueueType, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Arguments are checked before the explorer is resolved, so invalid input throws regardless of
    /// the bus.
    /// </summary>
    public async Task<int> RequeueMessages(string queueName, string sourceQueueType, int messageCount, string? busName = null, string targetQueueType = "queue", CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));

        if (string.IsNullOrWhiteSpace(sourceQueueType))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(sourceQueueType));

        // Zero or negative counts are rejected instead of being clamped.
        if (messageCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(messageCount), "Must be greater than zero");

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName)
                       ?? throw new InvalidOperationException("No transport metadata explorer is available for the selected bus");

        return await explorer.RequeueMessages(queueName, sourceQueueType, messageCount, targetQueueType, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The queue name is required; a null queue type is passed to the explorer unchanged.
    /// </summary>
    public async Task<int> PurgeQueue(string queueName, string? queueType = null, string? busName = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));

        var explorer = _metadataExplorer.GetTransportMetadataExplorer(busName)
                       ?? throw new InvalidOperationException("No transport metadata explorer is available for the selected bus");

        return await explorer.PurgeQueue(queueName, queueType, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts an endpoint and returns true, or returns false when the metadata flag already says it
    /// is started.
    /// </summary>
    public async Task<bool> StartReceiveEndpoint(string busName, string endpointName, CancellationToken cancellationToken = default)
    {
        var endpoint = GetReceiveEndpointMetadata(busName, endpointName);
        if (endpoint.IsStarted)
            return false;

        var receiveEndpoint = endpoint.ReceiveEndpoint
                              ?? throw new InvalidOperationException($"Receive endpoint '{endpointName}' is not available for runtime control");

        // The flag is set only after Ready completes; if starting fails, the flag stays false and
        // a later call can retry.
        var handle = receiveEndpoint.Start(cancellationToken);
        await handle.Ready.ConfigureAwait(false);

        endpoint.IsStarted = true;
        return true;
    }

    /// <summary>
    /// Stops an endpoint and returns false when the metadata flag already says it is stopped.
    /// </summary>
    public async Task<bool> StopReceiveEndpoint(string busName, string endpointName, CancellationToken cancellationToken = default)
    {
        var endpoint = GetReceiveEndpointMetadata(busName, endpointName);
        if (!endpoint.IsStarted)
            return false;

        var receiveEndpoint = endpoint.ReceiveEndpoint
                              ?? throw new InvalidOperationException($"Receive endpoint '{endpointName}' is not available for runtime control");

        // The flag is cleared only after Stop completes; if stopping fails, the flag stays true.
        await receiveEndpoint.Stop(cancellationToken).ConfigureAwait(false);

        endpoint.IsStarted = false;
        return true;
    }

    /// <summary>
    /// Finds the first bus and the first endpoint by name, ignoring case. A blank name throws
    /// ArgumentException, and a name with no match throws KeyNotFoundException.
    /// </summary>
    private ReceiveEndpointMetadata GetReceiveEndpointMetadata(string busName, string endpointName)
    {
        if (string.IsNullOrWhiteSpace(busName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(busName));

        if (string.IsNullOrWhiteSpace(endpointName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(endpointName));

        var bus = _metadataExplorer.Buses.FirstOrDefault(x => string.Equals(x.BusName, busName, StringComparison.OrdinalIgnoreCase));
        if (bus is null)
            throw new KeyNotFoundException($"Bus '{busName}' was not found");

        var endpoint = bus.Endpoints.FirstOrDefault(x => string.Equals(x.Name, endpointName, StringComparison.OrdinalIgnoreCase));
        if (endpoint is null)
            throw new KeyNotFoundException($"Receive endpoint '{endpointName}' was not found for bus '{busName}'");

        return endpoint;
    }

    /// <summary>
    /// Drains a paged call in order from page 1. The two selector functions let one loop serve
    /// every result type.
    /// </summary>
    private static async Task<List<TItem>> ReadAllPages<TItem, TResult>(
        Func<int, int, CancellationToken, Task<TResult>> fetch,
        Func<TResult, int> totalCount,
        Func<TResult, IReadOnlyList<TItem>> items,
        CancellationToken cancellationToken)
    {
        var all = new List<TItem>();

        for (var page = 1; ; page++)
        {
            // The page size is fixed at 500, no matter what the caller asked for.
            var result = await fetch(page, 500, cancellationToken).ConfigureAwait(false);
            var resultItems = items(result);
            // An empty page ends the loop even when the reported total has not been reached.
            if (resultItems.Count == 0)
                break;

            all.AddRange(resultItems);

            // The loop stops once the collected items reach the total reported by the latest page.
            // For a total of 1200, pages 1, 2 and 3 return 500, 500 and 200 items, and the loop
            // stops at 1200.
            if (all.Count >= totalCount(result))
                break;
        }

        return all;
    }

    /// <summary>
    /// First asks for messages of the given type across all queues. When that returns nothing, it
    /// reads every queue and collects that queue's messages of the type.
    /// </summary>
    private static async Task<List<TransportMessageMetadata>> ReadMessagesByQueueType(
        ITransportMetadataExplorer explorer,
        string queueType,
        CancellationToken cancellationToken)
    {
        var messages = await ReadAllPages(
                (page, pageSize, token) => explorer.GetMessages(null, queueType, page, pageSize, token),
                x => x.TotalCount,
                x => x.Items,
                cancellationToken)
            .ConfigureAwait(false);

        // Any cross-queue result is returned as it is, and the per-queue scan is skipped.
        if (messages.Count > 0)
            return messages;

        var queues = await ReadAllPages(
                (page, pageSize, token) => explorer.GetQueues(page, pageSize, token),
                x => x.TotalCount,
                x => x.Items,
                cancellationToken)
            .ConfigureAwait(false);

        // With no queues there is nothing to scan, so the empty list is returned.
        if (queues.Count == 0)
            return messages;

        var fallback = new List<TransportMessageMetadata>();
        foreach (var queue in queues)
        {
            var queueMessages = await ReadAllPages(
                    (page, pageSize, token) => explorer.GetQueueMessages(queue.QueueName, queueType, page, pageSize, token),
                    x => x.TotalCount,
                    x => x.Items,
                    cancellationToken)
                .ConfigureAwait(false);

            if (queueMessages.Count == 0)
                continue;

            foreach (var message in queueMessages)
            {
                // Each message is stamped with the queue it was read from, so later queue
                // filtering and grouping see that name.
                message.QueueName = queue.QueueName;
                fallback.Add(message);
            }
        }

        return fallback;
    }

    /// <summary>
    /// Selects the messages a fault-group action applies to. Queue and group fields must match
    /// exactly after trimming and ignoring case, while the message id is a substring match.
    /// </summary>
    private static async Task<List<TransportMessageMetadata>> GetMatchingMessages(
        ITransportMetadataExplorer explorer,
        FaultGroupActionSpecification specification,
        int maxScanCount,
        CancellationToken cancellationToken)
    {
        // A blank source type means the "error" queues.
        var queueType = string.IsNullOrWhiteSpace(specification.QueueType) ? "error" : specification.QueueType!;
        var faultMessages = await ReadMessagesByQueueType(explorer, queueType, cancellationToken).ConfigureAwait(false);

        // Normalizing both sides lets a group key of "(unknown)" select messages whose header is
        // missing. A null or empty list of delivery ids applies no id filter.
        return faultMessages
            .Take(maxScanCount)
            .Select(message => new
            {
                Message = message,
                Metadata = ExtractFaultMetadata(message),
            })
            .Where(x => string.IsNullOrWhiteSpace(specification.QueueName) || EqualsIgnoreCase(x.Message.QueueName, specification.QueueName))
            .Where(x => !specification.MessageDeliveryId.HasValue || x.Message.MessageDeliveryId == specification.MessageDeliveryId.Value)
            .Where(x => specification.MessageDeliveryIds == null || specification.MessageDeliveryIds.Count == 0 || specification.MessageDeliveryIds.Contains(x.Message.MessageDeliveryId))
            .Where(x =>
                string.IsNullOrWhiteSpace(specification.MessageId)
                || ContainsIgnoreCase(x.Message.MessageId?.ToString(), specification.MessageId)
                || ContainsIgnoreCase(GetHeaderValue(x.Message, "MessageId"), specification.MessageId))
            .Where(x => string.IsNullOrWhiteSpace(specification.ConsumerType) || EqualsIgnoreCase(NormalizeGroupValue(x.Metadata.ConsumerType), NormalizeGroupValue(specification.ConsumerType)))
            .Where(x => string.IsNullOrWhiteSpace(specification.MessageType) || EqualsIgnoreCase(NormalizeGroupValue(x.Metadata.MessageType), NormalizeGroupValue(specification.MessageType)))
            .Where(x => string.IsNullOrWhiteSpace(specification.ExceptionType) || EqualsIgnoreCase(NormalizeGroupValue(x.Metadata.ExceptionType), NormalizeGroupValue(specification.ExceptionType)))
            .Select(x => x.Message)
            .ToList();
    }

    /// <summary>
    /// Deletes matches one at a time, newest first, up to maxMessages, and adds up the positive
    /// results.
    /// </summary>
    private static async Task<int> PurgeMatchingMessages(
        ITransportMessagePurgeMetadataExplorer messagePurgeExplorer,
        ITransportMetadataExplorer explorer,
        FaultGroupActionSpecification specification,
        int maxScanCount,
        int maxMessages,
        CancellationToken cancellationToken)
    {
        var matchedMessages = await GetMatchingMessages(explorer, specification, maxScanCount, cancellationToken)
            .ConfigureAwait(false);

        var purgeCount = 0;
        foreach (var message in matchedMessages.OrderByDescending(x => x.EnqueueTime).Take(maxMessages))
        {
            var result = await messagePurgeExplorer.PurgeMessage(message.MessageDeliveryId, cancellationToken).ConfigureAwait(false);
            if (result > 0)
                purgeCount += result;
        }

        return purgeCount;
    }

    /// <summary>
    /// Reads the fault headers from both header sets. Message headers override transport headers,
    /// and the message type falls back to the message's own MessageType.
    /// </summary>
    private static FaultMetadata ExtractFaultMetadata(TransportMessageMetadata message)
    {
        var transportHeaders = ParseHeaderMap(message.TransportHeaders);
        var headers = ParseHeaderMap(message.Headers);

        // Copying message headers over transport headers gives message headers precedence on a
        // shared key.
        foreach (var pair in headers)
            transportHeaders[pair.Key] = pair.Value;

        return new FaultMetadata
        {
            ConsumerType = GetHeaderValue(transportHeaders, "MT-Fault-ConsumerType"),
            MessageType = GetHeaderValue(transportHeaders, "MT-Fault-MessageType") ?? message.MessageType,
            ExceptionType = GetHeaderValue(transportHeaders, "MT-Fault-ExceptionType"),
            ExceptionMessage = GetHeaderValue(transportHeaders, "MT-Fault-Message"),
        };
    }

    /// <summary>
    /// Turns a JSON object into a case-insensitive string map. A blank input, a non-object root or
    /// invalid JSON gives an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseHeaderMap(string? json)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return map;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return map;

            // String values are taken as text, and other values keep their raw JSON text, so the
            // number 3 becomes "3". A key that repeats in other casing keeps its last value.
            foreach (var property in document.RootElement.EnumerateObject())
                map[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? string.Empty : property.Value.ToString();
        }
        catch (JsonException)
        {
            // Parse throws before any entry is added, so the map is still empty here.
            return map;
        }

        return map;
    }

    /// <summary>
    /// Returns the trimmed value, or null when the key is absent or the value is blank.
    /// </summary>
    private static string? GetHeaderValue(IReadOnlyDictionary<string, string> headers, string key)
    {
        return headers.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
    }

    /// <summary>
    /// Parses both header sets on every call. Message headers are checked before transport headers,
    /// the same precedence ExtractFaultMetadata uses.
    /// </summary>
    private static string? GetHeaderValue(TransportMessageMetadata message, string key)
    {
        var transportHeaders = ParseHeaderMap(message.TransportHeaders);
        var headers = ParseHeaderMap(message.Headers);

        return GetHeaderValue(headers, key) ?? GetHeaderValue(transportHeaders, key);
    }

    /// <summary>
    /// A blank filter matches everything; otherwise a blank value never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string? value, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return true;

        return !string.IsNullOrWhiteSpace(value) && value.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims both sides before comparing, so two nulls are equal and " A " equals "a".
    /// </summary>
    private static bool EqualsIgnoreCase(string? left, string? right)
    {
        return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds the redelivery and requeue header counts to the transport delivery count, clamping a
    /// negative count to 0. A count of 1 with headers "2" and "1" becomes 4.
    /// </summary>
    private static void ApplyEffectiveDeliveryCount(IReadOnlyList<TransportMessageMetadata> items)
    {
        for (var index = 0; index < items.Count; index++)
        {
            var message = items[index];
            var deliveryCount = Math.Max(message.DeliveryCount, 0);
            var redeliveryCount = GetHeaderIntValue(message, "MT-Redelivery-Count");
            var requeueCount = GetHeaderIntValue(message, "MT-Requeue-Count");
            message.DeliveryCount = deliveryCount + redeliveryCount + requeueCount;
        }
    }

    /// <summary>
    /// A missing, non-integer or negative header value counts as 0.
    /// </summary>
    private static int GetHeaderIntValue(TransportMessageMetadata message, string key)
    {
        var value = GetHeaderValue(message, key);
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        if (!int.TryParse(value, out var parsed))
            return 0;

        return Math.Max(parsed, 0);
    }

    /// <summary>
    /// Trims the value, and maps null or whitespace to the fallback, "(unknown)" by default.
    /// </summary>
    private static string NormalizeGroupValue(string? value, string fallback = "(unknown)")
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// A prefix keeps source ids apart from queue ids of the same name.
    /// </summary>
    private static string BuildSourceId(string name)
    {
        return $"source:{name}";
    }

    /// <summary>
    /// A prefix keeps queue ids apart from source ids of the same name.
    /// </summary>
    private static string BuildQueueId(string name)
    {
        return $"queue:{name}";
    }

    /// <summary>
    /// Colon-joined, so an empty part still leaves its separator, as in "subscription:a:b::".
    /// </summary>
    private static string BuildSubscriptionId(string sourceName, string subscriptionName, string destinationName, string routingKey)
    {
        return $"subscription:{sourceName}:{subscriptionName}:{destinationName}:{routingKey}";
    }

    /// <summary>
    /// Null or blank becomes empty, which the graph handles in its by-name branch.
    /// </summary>
    private static string NormalizeDestinationType(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Matches a normalized name equal to "(default)", ignoring case.
    /// </summary>
    private static bool IsDefaultSource(string sourceName)
    {
        return string.Equals(sourceName, "(default)", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The four fault header values pulled from a message; used only for filtering and grouping
    /// here.
    /// </summary>
    private sealed class FaultMetadata
    {
        public string? ConsumerType { get; set; }
        public string? MessageType { get; set; }
        public string? ExceptionType { get; set; }
        public string? ExceptionMessage { get; set; }
    }
}
