/*
 * Exposes a configured saga state machine as metadata and converts its graph into plain node and
 * edge records that refer to each other by string ids. The constructor only stores a deferred
 * builder. The conversion runs the first time the graph is requested, and every later request
 * reuses that result.
 */
namespace MassTransit.Metadata;

using System.Linq;
using SagaStateMachine;


public class ConfiguredSagaStateMachineMetadata<TInstance> :
    SagaStateMachineMetadata
    where TInstance : class, SagaStateMachineInstance
{
    readonly Lazy<SagaStateMachineGraphMetadata> _graph;

    public ConfiguredSagaStateMachineMetadata(SagaStateMachine<TInstance> stateMachine)
        : base(stateMachine.GetType(), TypeCache.GetShortName(stateMachine.GetType()), typeof(TInstance), TypeCache<TInstance>.ShortName)
    {
        // The lambda captures the state machine, so GetGraph is not called until TryGetGraph first
        // reads Value.
        _graph = new Lazy<SagaStateMachineGraphMetadata>(() => CreateGraph(stateMachine));
    }

    public override bool TryGetGraph(out SagaStateMachineGraphMetadata graph)
    {
        // The graph is always produced here, so this override never reports a missing graph.
        graph = _graph.Value;

        return true;
    }

    static SagaStateMachineGraphMetadata CreateGraph(SagaStateMachine<TInstance> stateMachine)
    {
        var stateMachineGraph = stateMachine.GetGraph();
        var vertices = stateMachineGraph.Vertices.ToList();
        // Ids follow enumeration order, so the first vertex gets "v0" and the third gets "v2".
        // ToDictionary throws if two vertices compare equal.
        var vertexIds = vertices
            .Select((vertex, index) => (vertex, id: $"v{index}"))
            .ToDictionary(x => x.vertex, x => x.id);

        var nodes = vertices.Select(vertex =>
            new SagaStateMachineGraphNodeMetadata
            {
                Id = vertexIds[vertex],
                Title = vertex.Title,
                Kind = vertex.VertexType == typeof(Event) ? "event" : "state",
                TargetTypeName = TypeCache.GetShortName(vertex.TargetType),
                IsComposite = vertex.IsComposite
            }).ToList();

        var edges = stateMachineGraph.Edges.Select((edge, index) => new SagaStateMachineGraphEdgeMetadata
        {
            Id = $"e{index}",
            SourceId = vertexIds[edge.From],
            TargetId = vertexIds[edge.To]
        }).ToList();

        return new SagaStateMachineGraphMetadata
        {
            Nodes = nodes,
            Edges = edges
        };
    }
}
