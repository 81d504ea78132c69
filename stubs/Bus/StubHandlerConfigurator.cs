// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubHandlerConfigurator<TMessage> :
    IHandlerConfigurator<TMessage>
    where TMessage : class
{
}
