// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubCompensateActivityConfigurator<TActivity, TLog> :
    ICompensateActivityConfigurator<TActivity, TLog>
    where TActivity : class, ICompensateActivity<TLog>
    where TLog : class
{
}
