// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubConsumerMessageConfigurator<TConsumer, TMessage> :
    IConsumerMessageConfigurator<TConsumer, TMessage>
    where TConsumer : class
    where TMessage : class
{
}
