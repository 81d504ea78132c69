// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using System.Reflection;
using MassTransit;
using Stubs.SagaStateMachine;


public static class StubStateMachineSagaExtensions
{
    static readonly MethodInfo ConnectEventMethod =
        typeof(StubStateMachineSagaExtensions).GetMethod(nameof(ConnectEvent), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// A saga state machine: the messages of its events are consumed on the endpoint, each moving the
    /// instance it correlates to, and are reported under the state machine's type name.
    /// </summary>
    public static void StateMachineSaga<TInstance>(this StubReceiveEndpointConfigurator configurator, StubStateMachine<TInstance> stateMachine)
        where TInstance : class, IStubStateMachineInstance, new()
    {
        configurator.AddRegistration((endpoint, _) =>
        {
            foreach (var observer in configurator.SagaObservers)
                observer.StateMachineSagaConfigured(new StubSagaConfigurator<TInstance>(), stateMachine);

            foreach (var @event in stateMachine.Events)
            {
                ConnectEventMethod.MakeGenericMethod(typeof(TInstance), @event.MessageType)
                    .Invoke(null, [configurator, endpoint, stateMachine, @event]);
            }
        });
    }

    static void ConnectEvent<TInstance, TMessage>(StubReceiveEndpointConfigurator configurator, StubReceiveEndpoint endpoint,
        StubStateMachine<TInstance> stateMachine, StubEvent<TMessage> @event)
        where TInstance : class, IStubStateMachineInstance, new()
        where TMessage : class
    {
        foreach (var observer in configurator.SagaObservers)
            observer.SagaMessageConfigured(new StubSagaMessageConfigurator<TInstance, TMessage>());

        endpoint.ConnectConsumePipe(new StubHandlerPipe<TMessage>(context => stateMachine.Raise(@event, context.Message)),
            TypeCache.GetShortName(stateMachine.GetType()));
    }
}
