/*
 * Is told when a saga is configured, when a state machine saga is configured together with its
 * state machine, and when a message type of a saga is configured.
 */
namespace MassTransit;


public interface ISagaConfigurationObserver
{
    void SagaConfigured<TSaga>(ISagaConfigurator<TSaga> configurator)
        where TSaga : class, ISaga;

    void StateMachineSagaConfigured<TInstance>(ISagaConfigurator<TInstance> configurator, SagaStateMachine<TInstance> stateMachine)
        where TInstance : class, ISaga, SagaStateMachineInstance;

    void SagaMessageConfigured<TSaga, TMessage>(ISagaMessageConfigurator<TSaga, TMessage> configurator)
        where TSaga : class, ISaga
        where TMessage : class;
}
