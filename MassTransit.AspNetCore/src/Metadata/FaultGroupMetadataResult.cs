/*
 * A count of fault groups and their list; Items starts empty, not null.
 */
namespace MassTransit.Metadata;


public class FaultGroupMetadataResult
{
    public int TotalCount { get; set; }
    public List<FaultGroupMetadata> Items { get; set; } = [];
}
