namespace MassTransit.Metadata;


/// <summary>
/// A transport explorer that groups faulted messages itself.
/// </summary>
public interface IFaultGroupMetadataExplorer
{
    Task<FaultGroupMetadataResult> GetFaultGroups(FaultGroupFilterSpecification specification, CancellationToken cancellationToken = default);
}
