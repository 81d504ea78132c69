// Stand-in for the library's missing job service: the jobs and job types it holds, in memory.
namespace Stubs.JobService;

using MassTransit.Metadata;
using Microsoft.Extensions.DependencyInjection;


public static class StubJobServiceCollectionExtensions
{
    /// <summary>
    /// Adds the job service, with the jobs the callback adds, as the job metadata explorer that the bus
    /// metadata explorer finds.
    /// </summary>
    public static IServiceCollection AddStubJobService(this IServiceCollection services, Action<StubJobService> configure)
    {
        var jobService = new StubJobService();
        configure(jobService);

        services.AddSingleton(jobService);
        services.AddSingleton<IJobMetadataExplorer>(jobService);

        return services;
    }
}
