/*
 * A state machine graph node; each string starts empty rather than null, and IsComposite starts
 * false until set.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class StateMachineGraphNodeResponse
    {
        public string Id { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;

        public string TargetTypeName { get; set; } = string.Empty;

        public bool IsComposite { get; set; }
    }
}
