/*
 * Graph of one state machine on a named bus. It is identified by id and by state machine and
 * instance type names, and is carried as node and edge lists that start empty.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class StateMachineGraphResponse
    {
        public string BusName { get; set; } = string.Empty;

        public string StateMachineId { get; set; } = string.Empty;

        public string StateMachineTypeName { get; set; } = string.Empty;

        public string InstanceTypeName { get; set; } = string.Empty;

        public List<StateMachineGraphNodeResponse> Nodes { get; set; } = [];

        public List<StateMachineGraphEdgeResponse> Edges { get; set; } = [];
    }
}
