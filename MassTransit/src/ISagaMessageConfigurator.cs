/*
 * Declares no members; it pairs a saga type with one message type.
 */
namespace MassTransit;


public interface ISagaMessageConfigurator<TSaga, TMessage>
    where TSaga : class, ISaga
    where TMessage : class
{
}
