namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// A state machine graph as plain lists of nodes and edges, where edges refer to nodes by id.
/// </summary>
public class SagaStateMachineGraphMetadata
{
    public List<SagaStateMachineGraphNodeMetadata> Nodes { get; set; } = new();
    public List<SagaStateMachineGraphEdgeMetadata> Edges { get; set; } = new();
}
