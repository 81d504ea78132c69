/*
 * Contract for listing jobs and job types on a named bus and for cancelling a job by id with an
 * optional reason; CancelJob reports its outcome as a bool.
 */
using MassTransit.AspNetCore.Contracts;

namespace MassTransit.AspNetCore.Services
{
    public interface IJobsService
    {
        Task<List<JobModel>> GetJobs(string busName, CancellationToken cancellationToken = default);

        Task<List<JobTypeModel>> GetJobTypes(string busName, CancellationToken cancellationToken = default);

        Task<bool> CancelJob(string busName, string jobId, string? reason = null, CancellationToken cancellationToken = default);
    }
}
