/*
 * Topology of a named bus as node and edge lists, both initialized empty rather than null.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class TopologyGraphResponse
    {
        public string BusName { get; set; } = string.Empty;

        public List<TopologyGraphNodeResponse> Nodes { get; set; } = [];

        public List<TopologyGraphEdgeResponse> Edges { get; set; } = [];
    }
}
