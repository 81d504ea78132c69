namespace MassTransit.Metadata;


/// <summary>
/// An edge of a state machine graph that links the node ids SourceId and TargetId.
/// </summary>
public class SagaStateMachineGraphEdgeMetadata
{
    public string Id { get; set; }
    public string SourceId { get; set; }
    public string TargetId { get; set; }
}
