namespace MassTransit.Contracts.JobService;


/// <summary>
/// Asks the job service for the state of a job; answered with <see cref="JobState" />.
/// </summary>
public interface GetJobState
{
    Guid JobId { get; }
}
