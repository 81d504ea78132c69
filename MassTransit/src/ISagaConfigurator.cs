/*
 * Declares no members; it is typed by the saga being configured.
 */
namespace MassTransit;


public interface ISagaConfigurator<TSaga>
    where TSaga : class, ISaga
{
}
