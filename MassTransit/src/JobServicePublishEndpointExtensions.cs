namespace MassTransit;

using Contracts.JobService;


public static class JobServicePublishEndpointExtensions
{
    /// <summary>
    /// Publishes <see cref="Contracts.JobService.CancelJob" /> for the job, so the job service cancels it.
    /// </summary>
    public static Task CancelJob(this IPublishEndpoint publishEndpoint, Guid jobId, string reason)
    {
        return publishEndpoint.Publish<CancelJob>(new CancelJobCommand(jobId, reason));
    }


    record CancelJobCommand(Guid JobId, string Reason) :
        CancelJob;
}
