/*
 * Summary entry for a state machine, giving its id, its type names, and the endpoint names and
 * message types tied to it, with both lists starting empty.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class StateMachineSummaryResponse
    {
        public string StateMachineId { get; set; } = string.Empty;

        public string StateMachineTypeName { get; set; } = string.Empty;

        public string InstanceTypeName { get; set; } = string.Empty;

        public List<string> EndpointNames { get; set; } = [];

        public List<string> MessageTypes { get; set; } = [];
    }
}
