/*
 * Describes a bus's message flow at one timestamp as a graph: nodes with a type, count and
 * last-seen time, and edges joining a source to a target with a kind, count, last-seen time and
 * the message type names seen on them.
 */
namespace MassTransit.AspNetCore.Contracts;

public class FlowSnapshotResponse
{
    public string BusName { get; set; } = string.Empty;
    public DateTimeOffset Timestamp { get; set; }
    public List<FlowNodeResponse> Nodes { get; set; } = [];
    public List<FlowEdgeResponse> Edges { get; set; } = [];
}

public class FlowNodeResponse
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "endpoint" when no other node type is assigned.
    /// </summary>
    public string Type { get; set; } = "endpoint";
    public long Count { get; set; }
    public DateTimeOffset LastSeen { get; set; }
}

public class FlowEdgeResponse
{
    public string Id { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    /// <summary>
    /// Declared nullable but starts as "flow", so it is null only if a caller assigns null.
    /// </summary>
    public string? Kind { get; set; } = "flow";
    public long Count { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public List<string> MessageTypes { get; set; } = [];
}
