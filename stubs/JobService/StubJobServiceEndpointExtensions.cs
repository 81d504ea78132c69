// Stand-in for the library's missing job service: the endpoint that cancels jobs and answers their state.
namespace Stubs.JobService;

using Stubs.Bus;
using MassTransit;
using MassTransit.Contracts.JobService;
using Microsoft.Extensions.DependencyInjection;


public static class StubJobServiceEndpointExtensions
{
    /// <summary>
    /// Consumes <see cref="CancelJob" /> (the job becomes canceled, with the reason) and answers
    /// <see cref="GetJobState" /> with the job's <see cref="JobState" /> on this endpoint; a request for
    /// an unknown job gets no answer.
    /// </summary>
    public static void JobService(this StubReceiveEndpointConfigurator configurator)
    {
        configurator.AddRegistration((endpoint, provider) =>
        {
            var jobService = provider.GetRequiredService<StubJobService>();

            foreach (var observer in configurator.ConsumerObservers)
            {
                observer.ConsumerConfigured(new StubConsumerConfigurator<StubJobService>());
                observer.ConsumerMessageConfigured(new StubConsumerMessageConfigurator<StubJobService, CancelJob>());
                observer.ConsumerMessageConfigured(new StubConsumerMessageConfigurator<StubJobService, GetJobState>());
            }

            endpoint.ConnectConsumePipe(new StubHandlerPipe<CancelJob>(context =>
            {
                jobService.Cancel(context.Message.JobId, context.Message.Reason);
                return Task.CompletedTask;
            }), TypeCache<StubJobService>.ShortName);

            endpoint.ConnectConsumePipe(new StubHandlerPipe<GetJobState>(context =>
                jobService.GetJob(context.Message.JobId) is { } job
                    ? context.RespondAsync<JobState>(job)
                    : Task.CompletedTask), TypeCache<StubJobService>.ShortName);
        });
    }
}
