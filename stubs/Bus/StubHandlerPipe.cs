// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubHandlerPipe<TMessage> :
    IPipe<ConsumeContext<TMessage>>
    where TMessage : class
{
    readonly Func<ConsumeContext<TMessage>, Task> _handler;

    public StubHandlerPipe(Func<ConsumeContext<TMessage>, Task> handler)
    {
        _handler = handler;
    }

    public Task Send(ConsumeContext<TMessage> context)
    {
        return _handler(context);
    }

    public void Probe(ProbeContext context)
    {
    }
}
