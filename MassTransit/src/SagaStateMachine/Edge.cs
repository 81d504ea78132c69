/*
 * A directed link in a state machine graph from one vertex to another.
 */
namespace MassTransit.SagaStateMachine;


public class Edge
{
    public Edge(Vertex from, Vertex to)
    {
        From = from;
        To = to;
    }

    public Vertex From { get; }
    public Vertex To { get; }
}
