namespace MassTransit.JobService;


/// <summary>
/// The consumer that starts a job of type <typeparamref name="TJob" /> when the job message arrives.
/// </summary>
public class StartJobConsumer<TJob>
    where TJob : class
{
}
