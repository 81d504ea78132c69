// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubSagaConfigurator<TSaga> :
    ISagaConfigurator<TSaga>
    where TSaga : class, ISaga
{
}
