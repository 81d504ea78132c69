namespace MassTransit.SagaStateMachine;


/// <summary>
/// A state or an event of a state machine graph; <see cref="VertexType" /> is <see cref="Event" /> for
/// events, and <see cref="TargetType" /> is the type the vertex stands for.
/// </summary>
public class Vertex
{
    public Vertex(Type vertexType, Type targetType, string title, bool isComposite)
    {
        VertexType = vertexType;
        TargetType = targetType;
        Title = title;
        IsComposite = isComposite;
    }

    public Type VertexType { get; }
    public Type TargetType { get; }
    public string Title { get; }
    public bool IsComposite { get; }
}
