/*
 * Maps read endpoints for a bus's jobs and job types, plus a POST that cancels a job. Each handler
 * delegates to the jobs service and turns argument errors into 400 responses. The by-id reads
 * fetch the full list and search it in memory. Only the cancel route receives the management
 * authorization policy, and only when one is configured.
 */
using MassTransit.AspNetCore.Services;

namespace MassTransit.AspNetCore.Endpoints;

public static class JobEndpointRouteBuilderExtensions
{
    public static RouteGroupBuilder MapJobEndpoints(this RouteGroupBuilder group, string? managementAuthorizationPolicy)
    {
        group.MapGet("/buses/{busName:required}/jobs", Jobs.GetJobs);
        group.MapGet("/buses/{busName:required}/jobs/{id}", Jobs.GetJobById);
        group.MapGet("/buses/{busName:required}/job-types", Jobs.GetJobTypes);
        group.MapGet("/buses/{busName:required}/job-types/{id}", Jobs.GetJobTypeById);

        // Only this state-changing route gets the policy; a null or blank policy adds no
        // authorization requirement, leaving it like the read routes.
        group.MapPost("/buses/{busName:required}/jobs/{id}/cancel", Jobs.CancelJob)
            .RequireManagementAuthorization(managementAuthorizationPolicy);

        return group;
    }


    static class Jobs
    {
        public static async Task<IResult> GetJobs(string busName, IJobsService jobsService, CancellationToken cancellationToken)
        {
            try
            {
                var response = await jobsService.GetJobs(busName, cancellationToken).ConfigureAwait(false);

                return Results.Ok(response);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        }

        public static async Task<IResult> GetJobById(string busName, string id, IJobsService jobsService, CancellationToken cancellationToken)
        {
            try
            {
                var jobs = await jobsService.GetJobs(busName, cancellationToken).ConfigureAwait(false);
                // Ids compare case-insensitively, so "ABC" and "abc" find the same job; when
                // several match, List.Find returns the first one. No match returns 404 with the
                // requested id as the body.
                var job = jobs.Find(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

                return job == null
                    ? Results.NotFound(id)
                    : Results.Ok(job);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        }

        public static async Task<IResult> GetJobTypes(string busName, IJobsService jobsService, CancellationToken cancellationToken)
        {
            try
            {
                var response = await jobsService.GetJobTypes(busName, cancellationToken).ConfigureAwait(false);

                return Results.Ok(response);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        }

        public static async Task<IResult> GetJobTypeById(string busName, string id, IJobsService jobsService, CancellationToken cancellationToken)
        {
            try
            {
                var jobTypes = await jobsService.GetJobTypes(busName, cancellationToken).ConfigureAwait(false);
                // Same lookup as for jobs, applied to job types: the first case-insensitive id
                // match, otherwise 404.
                var jobType = jobTypes.Find(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

                return jobType == null
                    ? Results.NotFound(id)
                    : Results.Ok(jobType);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        }

        public static async Task<IResult> CancelJob(string busName, string id, IJobsService jobsService, CancellationToken cancellationToken)
        {
            try
            {
                // The id is passed to the service as given; whether it exists is left to the
                // service to decide.
                var canceled = await jobsService.CancelJob(busName, id, cancellationToken: cancellationToken).ConfigureAwait(false);

                // A cancel the service reports as failed still returns 200 with Success false, so
                // callers must read the flag rather than the status code.
                return Results.Ok(new { Success = canceled });
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        }
    }
}
