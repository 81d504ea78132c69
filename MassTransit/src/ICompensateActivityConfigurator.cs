/*
 * Declares no members; it ties a compensate activity to its log type.
 */
namespace MassTransit;


public interface ICompensateActivityConfigurator<TActivity, TLog>
    where TActivity : class, ICompensateActivity<TLog>
    where TLog : class
{
}
