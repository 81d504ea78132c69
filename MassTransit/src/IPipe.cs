/*
 * Takes a context through Send and reports itself through Probe.
 */
namespace MassTransit;


public interface IPipe<in T>
    where T : class
{
    Task Send(T context);

    void Probe(ProbeContext context);
}
