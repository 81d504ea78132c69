/*
 * Builds, per bus name, an in-memory graph of message flow whose nodes are endpoints and addresses
 * (exchange, topic, queue or plain address) and whose edges are publish, send, consume or deliver
 * links with counts, last-seen times and a capped list of message type names. The record methods
 * take one lock, get or create the bus state, resolve the nodes, bump counters and remember each
 * conversation's last node so that a later consume can be linked back to where the message went.
 * Every 128th write to a bus evicts stale or surplus entries. GetSnapshot copies the busiest edges
 * and their nodes under the same lock, and WriteSseStream sends such a snapshot every five seconds
 * as a server-sent event.
 */
using System.Text.Json;
using MassTransit.AspNetCore.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace MassTransit.AspNetCore.Services;

public class FlowService(IOptions<MassTransitDashboardOptions> options) : IFlowService
{
    /// <summary>
    /// Shared by every stream; camelCase names apply to the SSE payload only.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly IOptions<MassTransitDashboardOptions> _options = options;
    /// <summary>
    /// Bus names match case-insensitively, so "Main" and "main" share one graph; an entry is
    /// created by the first record call for that bus.
    /// </summary>
    private readonly Dictionary<string, BusFlowState> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _states and every dictionary nested inside each BusFlowState; all reads and writes of
    /// them happen inside this lock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Only the record methods check this; GetSnapshot and WriteSseStream still serve whatever
    /// state exists.
    /// </summary>
    public bool Enabled => _options.Value.Flow.Enabled;

    public void RecordConsumed(
        string busName,
        string endpointName,
        Uri? inputAddress,
        Uri? sourceAddress,
        Uri? destinationAddress,
        Guid? conversationId,
        string? messageType)
    {
        if (!Enabled)
            return;

        lock (_lock)
        {
            var state = GetOrAddState(busName);
            var now = DateTimeOffset.UtcNow;
            // The consuming endpoint node is created before the source is known, so it stays in
            // the graph even when no source resolves below.
            var endpointNode = EnsureEndpointNode(state, endpointName, now);

            // Maps the queue address to this endpoint so later sends to that address, and consumes
            // whose source is that address, resolve to this endpoint node instead of a
            // path-derived one.
            if (inputAddress is not null)
                state.EndpointByAddress[NormalizeAddress(inputAddress)] = endpointName;

            var sourceNode = ResolveSourceNode(state, endpointName, sourceAddress, destinationAddress, conversationId, now);
            // With no source, the endpoint node keeps its counts unchanged, no conversation link
            // is stored and WriteCount is not incremented.
            if (sourceNode is null)
                return;

            // A message arriving from a topic or exchange node is drawn as "deliver"; from an
            // endpoint or other address node it is "consume".
            var edgeKind = sourceNode.Type is "topic" or "exchange" ? "deliver" : "consume";
            var edge = EnsureEdge(state, sourceNode.Id, endpointNode.Id, edgeKind, now);
            edge.Count++;
            edge.LastSeen = now;
            AddMessageType(edge, messageType);

            endpointNode.Count++;
            endpointNode.LastSeen = now;
            sourceNode.LastSeen = now;

            // Stores the source node rather than the consumer, so the next hop in the conversation
            // can still see the exchange the message came through.
            if (conversationId.HasValue)
                state.ConversationLastNode[conversationId.Value] = new ConversationNode(sourceNode.Id, now);

            RunMaintenanceIfNeeded(state, now);
        }
    }

    public void RecordPublished(
        string busName,
        string endpointName,
        Uri destinationAddress,
        Guid? conversationId,
        string? messageType)
    {
        if (!Enabled)
            return;

        // "publish" makes ResolveDestinationNode create or upgrade an exchange-typed address node.
        RecordProduced(busName, endpointName, destinationAddress, "publish", conversationId, messageType);
    }

    public void RecordSent(
        string busName,
        string endpointName,
        Uri destinationAddress,
        Guid? conversationId,
        string? messageType)
    {
        if (!Enabled)
            return;

        // "send" makes ResolveDestinationNode prefer an endpoint node for the destination.
        RecordProduced(busName, endpointName, destinationAddress, "send", conversationId, messageType);
    }

    public FlowSnapshotResponse GetSnapshot(string busName, int? maxEdges = null, int? maxNodes = null)
    {
        if (string.IsNullOrWhiteSpace(busName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(busName));

        lock (_lock)
        {
            // An unknown bus yields a response carrying only the name and timestamp; nothing is
            // added to _states.
            if (!_states.TryGetValue(busName, out var state))
            {
                return new FlowSnapshotResponse
                {
                    BusName = busName,
                    Timestamp = DateTimeOffset.UtcNow
                };
            }

            // Arguments override the options, and both are raised to at least 1, so maxNodes 0
            // still returns one node.
            var nodesCap = Math.Max(maxNodes ?? _options.Value.Flow.MaxNodesPerBus, 1);
            var edgesCap = Math.Max(maxEdges ?? _options.Value.Flow.MaxEdgesPerBus, 1);

            // Ties on count are broken by ids and kind so repeated snapshots list equal edges in a
            // stable order.
            var edges = state.Edges.Values
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.TargetId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Kind, StringComparer.OrdinalIgnoreCase)
                .Take(edgesCap)
                .ToList();

            // Nodes are taken only from the kept edges, so a node with no surviving edge is left
            // out of the snapshot.
            var nodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var edge in edges)
            {
                nodeIds.Add(edge.SourceId);
                nodeIds.Add(edge.TargetId);
            }

            var nodes = state.Nodes.Values
                .Where(x => nodeIds.Contains(x.Id))
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .Take(nodesCap)
                .ToList();

            return new FlowSnapshotResponse
            {
                BusName = busName,
                Timestamp = DateTimeOffset.UtcNow,
                Nodes = nodes.Select(x => new FlowNodeResponse
                {
                    Id = x.Id,
                    Label = x.Label,
                    Type = x.Type,
                    Count = x.Count,
                    LastSeen = x.LastSeen
                }).ToList(),
                Edges = edges.Select(x => new FlowEdgeResponse
                {
                    Id = x.Id,
                    Source = x.SourceId,
                    Target = x.TargetId,
                    Kind = x.Kind,
                    Count = x.Count,
                    LastSeen = x.LastSeen,
                    MessageTypes = x.MessageTypes.ToList()
                }).ToList()
            };
        }
    }

    public async Task WriteSseStream(string busName, HttpResponse response, CancellationToken cancellationToken)
    {
        // Standard server-sent-event headers; they must be set before the first write starts the
        // response.
        response.Headers.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        response.Headers.Connection = "keep-alive";

        // Event ids restart at 1 for each connection and increase by one per snapshot.
        var eventId = 0L;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // GetSnapshot holds the lock only while copying, so serialization and network
                // writes run without blocking recorders.
                var snapshot = GetSnapshot(busName);
                var payload = JsonSerializer.Serialize(snapshot, SerializerOptions);

                // Each event is an id line, the event name "flow" and one data line, ended by the
                // blank line that closes an SSE event; the JSON is unindented, so it fits on that
                // one line.
                await response.WriteAsync($"id: {Interlocked.Increment(ref eventId)}\n", cancellationToken).ConfigureAwait(false);
                await response.WriteAsync("event: flow\n", cancellationToken).ConfigureAwait(false);
                await response.WriteAsync($"data: {payload}\n\n", cancellationToken).ConfigureAwait(false);
                await response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);

                // Cancellation during this wait throws OperationCanceledException, which ends the
                // loop below.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the stream quietly instead of surfacing as an error.
                break;
            }
            catch (ObjectDisposedException)
            {
                // A disposed response after the client leaves also ends the loop without
                // rethrowing.
                break;
            }
            catch (IOException)
            {
                // Write failures on a broken connection end the stream the same way; other
                // exceptions, such as the ArgumentException for a blank bus name, propagate.
                break;
            }
        }
    }

    private void RecordProduced(
        string busName,
        string endpointName,
        Uri destinationAddress,
        string edgeKind,
        Guid? conversationId,
        string? messageType)
    {
        lock (_lock)
        {
            var state = GetOrAddState(busName);
            var now = DateTimeOffset.UtcNow;
            // The producing endpoint is counted even when no destination node resolves.
            var endpointNode = EnsureEndpointNode(state, endpointName, now);
            var destinationNode = ResolveDestinationNode(state, destinationAddress, edgeKind, now);

            if (destinationNode is not null)
            {
                var edge = EnsureEdge(state, endpointNode.Id, destinationNode.Id, edgeKind, now);
                edge.Count++;
                edge.LastSeen = now;
                AddMessageType(edge, messageType);

                destinationNode.Count++;
                destinationNode.LastSeen = now;
            }

            endpointNode.Count++;
            endpointNode.LastSeen = now;

            // Links the conversation to the destination, or to the producer when none resolved, so
            // a following RecordConsumed can find where the message went.
            if (conversationId.HasValue)
                state.ConversationLastNode[conversationId.Value] = new ConversationNode(destinationNode?.Id ?? endpointNode.Id, now);

            RunMaintenanceIfNeeded(state, now);
        }
    }

    private FlowNodeState? ResolveDestinationNode(BusFlowState state, Uri destinationAddress, string edgeKind, DateTimeOffset now)
    {
        // Returns null only for a null address; every other case yields a node.
        if (destinationAddress is null)
            return null;

        // Publishes always land on an exchange-typed node, and an existing node still typed
        // "address" is upgraded to "exchange".
        if (string.Equals(edgeKind, "publish", StringComparison.OrdinalIgnoreCase))
            return EnsureAddressNode(state, destinationAddress, now, preferredType: "exchange");

        if (string.Equals(edgeKind, "send", StringComparison.OrdinalIgnoreCase))
        {
            var normalized = NormalizeAddress(destinationAddress);
            if (state.EndpointByAddress.TryGetValue(normalized, out var endpointName))
                return EnsureEndpointNode(state, endpointName, now);

            var path = destinationAddress.AbsolutePath?.Trim('/');
            if (!string.IsNullOrWhiteSpace(path))
                return EnsureEndpointNode(state, path, now);
        }

        // Other kinds, and sends with an empty path, fall back to an address node whose type
        // DescribeAddressNode guesses.
        return EnsureAddressNode(state, destinationAddress, now);
    }

    private FlowNodeState? ResolveSourceNode(
        BusFlowState state,
        string endpointName,
        Uri? sourceAddress,
        Uri? destinationAddress,
        Guid? conversationId,
        DateTimeOffset now)
    {
        // Sources are tried in order: topic-like destination, the conversation's last non-endpoint
        // node, the source address, then the conversation's last node of any type.
        var endpointNodeId = GetEndpointNodeId(endpointName);

        if (destinationAddress is not null)
        {
            var destinationPath = destinationAddress.AbsolutePath?.Trim('/');
            // A destination that names something other than this endpoint and looks like a topic
            // is taken as the delivering topic or exchange.
            if (!string.IsNullOrWhiteSpace(destinationPath)
                && !string.Equals(destinationPath, endpointName, StringComparison.OrdinalIgnoreCase)
                && LooksLikeTopicAddress(destinationAddress))
            {
                return EnsureAddressNode(state, destinationAddress, now);
            }
        }

        // The consumer itself is skipped so a conversation pointing back at it does not create a
        // self edge.
        if (conversationId.HasValue && state.ConversationLastNode.TryGetValue(conversationId.Value, out var conversationNode)
            && state.Nodes.TryGetValue(conversationNode.NodeId, out var existingConversationNode)
            && !string.Equals(existingConversationNode.Id, endpointNodeId, StringComparison.OrdinalIgnoreCase)
            && IsAddressLikeNode(existingConversationNode))
        {
            return existingConversationNode;
        }

        if (sourceAddress is not null)
        {
            var normalized = NormalizeAddress(sourceAddress);
            if (state.EndpointByAddress.TryGetValue(normalized, out var mappedEndpoint))
                return EnsureEndpointNode(state, mappedEndpoint, now);

            var path = sourceAddress.AbsolutePath?.Trim('/');
            // Paths starting with "instance-" are treated as endpoint names.
            if (!string.IsNullOrWhiteSpace(path) && LooksLikeEndpointName(path))
                return EnsureEndpointNode(state, path, now);

            // Any other path differing from the consumer's name also becomes an endpoint node; a
            // path equal to it falls through to the conversation lookup.
            if (!string.IsNullOrWhiteSpace(path) && !string.Equals(path, endpointName, StringComparison.OrdinalIgnoreCase))
                return EnsureEndpointNode(state, path, now);

            if (conversationId.HasValue && state.ConversationLastNode.TryGetValue(conversationId.Value, out var fromConversation)
                && state.Nodes.TryGetValue(fromConversation.NodeId, out var node))
            {
                return node;
            }

            // When a source address is given, a failed lookup returns null here and never reaches
            // the fallback below.
            return null;
        }

        if (conversationId.HasValue && state.ConversationLastNode.TryGetValue(conversationId.Value, out var inferred)
            && state.Nodes.TryGetValue(inferred.NodeId, out var inferredNode))
        {
            return inferredNode;
        }

        return null;
    }

    /// <summary>
    /// An existing node is returned unchanged; callers update Count and LastSeen themselves.
    /// </summary>
    private FlowNodeState EnsureEndpointNode(BusFlowState state, string endpointName, DateTimeOffset now)
    {
        var nodeId = GetEndpointNodeId(endpointName);
        if (state.Nodes.TryGetValue(nodeId, out var existing))
            return existing;

        var node = new FlowNodeState
        {
            Id = nodeId,
            Label = endpointName,
            Type = "endpoint",
            LastSeen = now
        };

        state.Nodes[nodeId] = node;
        return node;
    }

    private FlowNodeState EnsureAddressNode(BusFlowState state, Uri address, DateTimeOffset now, string? preferredType = null)
    {
        var normalized = NormalizeAddress(address);
        // The "addr:" prefix keeps address ids apart from "endpoint:" ids, so an address and an
        // endpoint of the same text never merge.
        var nodeId = $"addr:{normalized}";
        if (state.Nodes.TryGetValue(nodeId, out var existing))
        {
            // Only the generic "address" type is upgraded; a node already guessed as topic or
            // queue keeps its type.
            if (!string.IsNullOrWhiteSpace(preferredType)
                && string.Equals(existing.Type, "address", StringComparison.OrdinalIgnoreCase))
            {
                existing.Type = preferredType;
            }

            return existing;
        }

        var (label, type) = DescribeAddressNode(address, preferredType);
        var node = new FlowNodeState
        {
            Id = nodeId,
            Label = label,
            Type = type,
            LastSeen = now
        };

        state.Nodes[nodeId] = node;
        return node;
    }

    private FlowEdgeState EnsureEdge(BusFlowState state, string sourceId, string targetId, string kind, DateTimeOffset now)
    {
        // Kind is part of the id, so one pair of nodes can carry separate edges, e.g.
        // "endpoint:a->addr:x:publish" and "endpoint:a->addr:x:send".
        var edgeId = $"{sourceId}->{targetId}:{kind}";
        if (state.Edges.TryGetValue(edgeId, out var existing))
            return existing;

        var edge = new FlowEdgeState
        {
            Id = edgeId,
            SourceId = sourceId,
            TargetId = targetId,
            Kind = kind,
            LastSeen = now
        };

        state.Edges[edgeId] = edge;
        return edge;
    }

    private void AddMessageType(FlowEdgeState edge, string? messageType)
    {
        if (string.IsNullOrWhiteSpace(messageType))
            return;

        // Once the list reaches the cap (at least 1), new type names are dropped; duplicates are
        // compared case-insensitively.
        var max = Math.Max(_options.Value.Flow.MaxEdgeMessageTypes, 1);
        if (edge.MessageTypes.Count >= max)
            return;

        if (edge.MessageTypes.Contains(messageType, StringComparer.OrdinalIgnoreCase))
            return;

        edge.MessageTypes.Add(messageType);
    }

    private void RunMaintenanceIfNeeded(BusFlowState state, DateTimeOffset now)
    {
        state.WriteCount++;
        // Maintenance runs on the 128th, 256th and later writes to a bus, keeping the cost of the
        // scans below off most calls.
        if (state.WriteCount % 128 != 0)
            return;

        var options = _options.Value.Flow;

        // The window is never shorter than 30 seconds, so a setting of 10 still evicts only
        // entries idle for 30 seconds.
        var evictionCutoff = now.AddSeconds(-Math.Max(options.InactiveEvictionSeconds, 30));
        foreach (var key in state.Nodes.Where(x => x.Value.LastSeen < evictionCutoff).Select(x => x.Key).ToList())
            state.Nodes.Remove(key);

        foreach (var key in state.Edges.Where(x => x.Value.LastSeen < evictionCutoff).Select(x => x.Key).ToList())
            state.Edges.Remove(key);

        foreach (var key in state.ConversationLastNode.Where(x => x.Value.LastSeen < evictionCutoff).Select(x => x.Key).ToList())
            state.ConversationLastNode.Remove(key);

        // Over the cap, the entries with the oldest LastSeen go first; the same rule applies to
        // edges and conversations below.
        var nodeCap = Math.Max(options.MaxNodesPerBus, 1);
        if (state.Nodes.Count > nodeCap)
        {
            foreach (var key in state.Nodes.OrderBy(x => x.Value.LastSeen).Take(state.Nodes.Count - nodeCap).Select(x => x.Key).ToList())
                state.Nodes.Remove(key);
        }

        var edgeCap = Math.Max(options.MaxEdgesPerBus, 1);
        if (state.Edges.Count > edgeCap)
        {
            foreach (var key in state.Edges.OrderBy(x => x.Value.LastSeen).Take(state.Edges.Count - edgeCap).Select(x => x.Key).ToList())
                state.Edges.Remove(key);
        }

        var conversationCap = Math.Max(options.MaxConversationLinksPerBus, 1);
        if (state.ConversationLastNode.Count > conversationCap)
        {
            foreach (var key in state.ConversationLastNode.OrderBy(x => x.Value.LastSeen)
                         .Take(state.ConversationLastNode.Count - conversationCap).Select(x => x.Key).ToList())
            {
                state.ConversationLastNode.Remove(key);
            }
        }

        // Runs after node eviction so no remaining edge refers to a removed node.
        var validNodes = new HashSet<string>(state.Nodes.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in state.Edges.Where(x => !validNodes.Contains(x.Value.SourceId) || !validNodes.Contains(x.Value.TargetId))
                     .Select(x => x.Key).ToList())
        {
            state.Edges.Remove(key);
        }
    }

    private BusFlowState GetOrAddState(string busName)
    {
        if (_states.TryGetValue(busName, out var existing))
            return existing;

        var state = new BusFlowState();
        _states[busName] = state;
        return state;
    }

    private static string GetEndpointNodeId(string endpointName) => $"endpoint:{endpointName}";

    private static string NormalizeAddress(Uri address)
        => address.AbsoluteUri.TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// The label is the trimmed path, or the full URI when the path is empty; a preferred type
    /// wins, otherwise scheme and label are checked for exchange, then topic, then queue.
    /// </summary>
    private static (string Label, string Type) DescribeAddressNode(Uri address, string? preferredType = null)
    {
        var scheme = address.Scheme.ToLowerInvariant();
        var path = address.AbsolutePath.Trim('/');
        var label = string.IsNullOrWhiteSpace(path) ? address.AbsoluteUri : path;

        if (!string.IsNullOrWhiteSpace(preferredType))
            return (label, preferredType);

        if (scheme.Contains("exchange") || label.Contains("exchange", StringComparison.OrdinalIgnoreCase))
        {
            return (label, "exchange");
        }

        if (scheme.Contains("topic") || label.Contains("topic", StringComparison.OrdinalIgnoreCase))
            return (label, "topic");

        if (scheme.Contains("queue") || label.Contains("queue", StringComparison.OrdinalIgnoreCase))
            return (label, "queue");

        return (label, "address");
    }

    /// <summary>
    /// True when the scheme mentions topic or exchange, or the path holds a colon or a double
    /// hyphen.
    /// </summary>
    private static bool LooksLikeTopicAddress(Uri address)
    {
        var scheme = address.Scheme.ToLowerInvariant();
        if (scheme.Contains("topic") || scheme.Contains("exchange"))
            return true;

        var path = address.AbsolutePath.Trim('/');
        if (string.IsNullOrWhiteSpace(path))
            return false;

        return path.Contains(':', StringComparison.Ordinal)
               || path.Contains("--", StringComparison.Ordinal)
               || path.Contains("::", StringComparison.Ordinal)
               || path.Contains("---", StringComparison.Ordinal);
    }

    /// <summary>
    /// Any type other than "endpoint" counts, including exchange, topic, queue and plain address.
    /// </summary>
    private static bool IsAddressLikeNode(FlowNodeState node)
        => !string.Equals(node.Type, "endpoint", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeEndpointName(string path)
        => path.StartsWith("instance-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Per-bus graph; all members are read and written only under FlowService's lock.
    /// </summary>
    private class BusFlowState
    {
        public Dictionary<string, FlowNodeState> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, FlowEdgeState> Edges { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalized queue address to endpoint name, filled by RecordConsumed.
        /// </summary>
        public Dictionary<string, string> EndpointByAddress { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Conversation id to the last node the conversation reached, with the time it was set for
        /// eviction.
        /// </summary>
        public Dictionary<Guid, ConversationNode> ConversationLastNode { get; } = new();
        /// <summary>
        /// Counts writes that reached maintenance; it drives the every-128th check.
        /// </summary>
        public long WriteCount { get; set; }
    }

    private class FlowNodeState
    {
        public string Id { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Type { get; set; } = "endpoint";
        public long Count { get; set; }
        public DateTimeOffset LastSeen { get; set; }
    }

    private class FlowEdgeState
    {
        public string Id { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;
        public string TargetId { get; set; } = string.Empty;
        public string Kind { get; set; } = "flow";
        public long Count { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        /// <summary>
        /// Filled by AddMessageType, which caps its length and skips duplicates.
        /// </summary>
        public List<string> MessageTypes { get; } = [];
    }

    /// <summary>
    /// LastSeen lets maintenance evict stale conversation links and trim by age.
    /// </summary>
    private readonly record struct ConversationNode(string NodeId, DateTimeOffset LastSeen);
}
