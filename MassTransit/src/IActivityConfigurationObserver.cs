/*
 * Receives a callback when an activity is configured on an endpoint. ActivityConfigured covers an
 * execute activity with its compensate address, ExecuteActivityConfigured covers one given no such
 * address, and CompensateActivityConfigured covers the compensate side with its log type.
 */
namespace MassTransit;


public interface IActivityConfigurationObserver
{
    void ActivityConfigured<TActivity, TArguments>(IExecuteActivityConfigurator<TActivity, TArguments> configurator, Uri compensateAddress)
        where TActivity : class, IExecuteActivity<TArguments>
        where TArguments : class;

    void ExecuteActivityConfigured<TActivity, TArguments>(IExecuteActivityConfigurator<TActivity, TArguments> configurator)
        where TActivity : class, IExecuteActivity<TArguments>
        where TArguments : class;

    void CompensateActivityConfigured<TActivity, TLog>(ICompensateActivityConfigurator<TActivity, TLog> configurator)
        where TActivity : class, ICompensateActivity<TLog>
        where TLog : class;
}
