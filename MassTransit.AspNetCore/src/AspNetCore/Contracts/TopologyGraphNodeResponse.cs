/*
 * A topology graph node; SourceType alone may be null, the other strings start empty, and Count
 * starts at zero.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class TopologyGraphNodeResponse
    {
        public string Id { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string? SourceType { get; set; }

        public long Count { get; set; }
    }
}
