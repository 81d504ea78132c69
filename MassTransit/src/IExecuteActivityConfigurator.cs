/*
 * Declares no members; it ties an execute activity to its arguments type.
 */
namespace MassTransit;


public interface IExecuteActivityConfigurator<TActivity, TArguments>
    where TActivity : class, IExecuteActivity<TArguments>
    where TArguments : class
{
}
