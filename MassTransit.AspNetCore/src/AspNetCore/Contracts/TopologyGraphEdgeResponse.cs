/*
 * A topology graph edge carrying a Type; all four strings start empty rather than null.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class TopologyGraphEdgeResponse
    {
        public string Id { get; set; } = string.Empty;

        public string Source { get; set; } = string.Empty;

        public string Target { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;
    }
}
