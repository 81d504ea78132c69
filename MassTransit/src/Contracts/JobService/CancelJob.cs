namespace MassTransit.Contracts.JobService;


/// <summary>
/// Cancels a job, giving the reason.
/// </summary>
public interface CancelJob
{
    Guid JobId { get; }
    string Reason { get; }
}
