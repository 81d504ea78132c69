namespace MassTransit.Metadata;


/// <summary>
/// One node of a state machine graph; edges refer to it through its Id.
/// </summary>
public class SagaStateMachineGraphNodeMetadata
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Kind { get; set; }
    public string TargetTypeName { get; set; }
    public bool IsComposite { get; set; }
}
