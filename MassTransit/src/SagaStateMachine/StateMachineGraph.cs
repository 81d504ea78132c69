/*
 * Holds the vertices and edges of a state machine. The constructor copies both sequences into
 * lists, so later changes to the source sequences are not seen.
 */
namespace MassTransit.SagaStateMachine;

using System.Collections.Generic;


public class StateMachineGraph
{
    public StateMachineGraph(IEnumerable<Vertex> vertices, IEnumerable<Edge> edges)
    {
        Vertices = vertices.ToList();
        Edges = edges.ToList();
    }

    public IEnumerable<Vertex> Vertices { get; }
    public IEnumerable<Edge> Edges { get; }
}
