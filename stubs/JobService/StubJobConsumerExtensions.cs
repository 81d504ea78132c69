// Stand-in for the library's missing job service: job consumers on the endpoints of the in-process bus.
namespace Stubs.JobService;

using Stubs.Bus;
using MassTransit;
using MassTransit.JobService;
using Microsoft.Extensions.DependencyInjection;


public static class StubJobConsumerExtensions
{
    /// <summary>
    /// A job consumer: each <typeparamref name="TJob" /> message received becomes a job of the job
    /// service, run on this endpoint by the given delegate.
    /// </summary>
    public static void JobConsumer<TJob>(this StubReceiveEndpointConfigurator configurator, Func<TJob, Task> job)
        where TJob : class
    {
        configurator.AddRegistration((endpoint, provider) =>
        {
            foreach (var observer in configurator.ConsumerObservers)
            {
                observer.ConsumerConfigured(new StubConsumerConfigurator<StartJobConsumer<TJob>>());
                observer.ConsumerMessageConfigured(new StubConsumerMessageConfigurator<StartJobConsumer<TJob>, TJob>());
            }

            var jobService = provider.GetRequiredService<StubJobService>();
            jobService.AddInstance<TJob>(endpoint.InputAddress);

            endpoint.ConnectConsumePipe(new StubHandlerPipe<TJob>(context => jobService.Run(context.Message, job)),
                TypeCache<StartJobConsumer<TJob>>.ShortName);
        });
    }
}
