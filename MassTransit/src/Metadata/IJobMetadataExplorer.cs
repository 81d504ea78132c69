namespace MassTransit.Metadata;


/// <summary>
/// Reads the jobs and job types that a job service holds.
/// </summary>
public interface IJobMetadataExplorer
{
    Task<JobMetadataResult> GetJobs(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    Task<JobTypeMetadataResult> GetJobTypes(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);
}
