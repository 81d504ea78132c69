// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using System.Reflection;
using MassTransit;
using MassTransit.Configuration;
using Microsoft.Extensions.DependencyInjection;


/// <summary>
/// Configures one receive endpoint. What is added here is connected when the bus is created, after the
/// endpoint configuration observers have seen the endpoint, and each addition raises the matching
/// configuration observers.
/// </summary>
public class StubReceiveEndpointConfigurator :
    IReceiveEndpointConfigurator
{
    static readonly IConsumerConvention Convention = new ConventionalConsumerConvention();

    readonly List<IActivityConfigurationObserver> _activityObservers = new();
    readonly List<IConsumerConfigurationObserver> _consumerObservers = new();
    readonly List<IReceiveEndpointObserver> _endpointObservers = new();
    readonly List<IHandlerConfigurationObserver> _handlerObservers = new();
    readonly List<Action<StubReceiveEndpoint, IServiceProvider>> _registrations = new();
    readonly List<ISagaConfigurationObserver> _sagaObservers = new();

    public StubReceiveEndpointConfigurator(StubBusConfigurator busConfigurator, string queueName)
    {
        InputAddress = new Uri(busConfigurator.HostAddress, queueName);
    }

    public IReadOnlyList<IReceiveEndpointObserver> EndpointObservers => _endpointObservers;
    public IReadOnlyList<IConsumerConfigurationObserver> ConsumerObservers => _consumerObservers;
    public IReadOnlyList<ISagaConfigurationObserver> SagaObservers => _sagaObservers;

    public Uri InputAddress { get; }
    public int? PrefetchCount { get; set; }
    public int? ConcurrentMessageLimit { get; set; }

    public ConnectHandle ConnectReceiveEndpointObserver(IReceiveEndpointObserver observer) => Connect(_endpointObservers, observer);

    public ConnectHandle ConnectConsumerConfigurationObserver(IConsumerConfigurationObserver observer) => Connect(_consumerObservers, observer);

    public ConnectHandle ConnectSagaConfigurationObserver(ISagaConfigurationObserver observer) => Connect(_sagaObservers, observer);

    public ConnectHandle ConnectHandlerConfigurationObserver(IHandlerConfigurationObserver observer) => Connect(_handlerObservers, observer);

    public ConnectHandle ConnectActivityConfigurationObserver(IActivityConfigurationObserver observer) => Connect(_activityObservers, observer);

    /// <summary>
    /// A consumer class whose messages the consumer conventions find; a new consumer serves each message.
    /// </summary>
    public void Consumer<TConsumer>()
        where TConsumer : class
    {
        AddRegistration((endpoint, provider) =>
        {
            // Each observer gets a new configurator that is dropped after the call, so settings an
            // observer makes on it never reach the consumer; in MassTransit the observer is handed
            // the consumer's own configurator, and what it adds there takes effect. The same holds
            // for the message, handler and activity observers raised here.
            foreach (var observer in _consumerObservers)
                observer.ConsumerConfigured(new StubConsumerConfigurator<TConsumer>());

            var connector = endpoint.ForConsumer(TypeCache<TConsumer>.ShortName);
            foreach (var messageType in Convention.GetConsumerMessageConvention<TConsumer>().GetMessageTypes())
            {
                ConsumerMessageConfiguredMethod.MakeGenericMethod(typeof(TConsumer), messageType.MessageType).Invoke(this, null);

                messageType.GetConsumerConnector<TConsumer>().ConnectConsumer(connector,
                    () => ActivatorUtilities.GetServiceOrCreateInstance<TConsumer>(provider));
            }
        });
    }

    public void Handler<TMessage>(Func<ConsumeContext<TMessage>, Task> handler)
        where TMessage : class
    {
        AddRegistration((endpoint, _) =>
        {
            foreach (var observer in _handlerObservers)
                observer.HandlerConfigured(new StubHandlerConfigurator<TMessage>());

            endpoint.ConnectConsumePipe(new StubHandlerPipe<TMessage>(handler), $"Handler<{TypeCache<TMessage>.ShortName}>");
        });
    }

    /// <summary>
    /// An execute activity; with a compensate address, the activity compensates on that endpoint.
    /// </summary>
    public void ExecuteActivity<TActivity, TArguments>(Uri? compensateAddress = null)
        where TActivity : class, IExecuteActivity<TArguments>
        where TArguments : class
    {
        // Only the activity observers are raised: the endpoint is ignored and no pipe is
        // connected, so no message reaches the activity, unlike MassTransit, which connects the
        // activity to the endpoint.
        AddRegistration((_, _) =>
        {
            foreach (var observer in _activityObservers)
            {
                if (compensateAddress != null)
                    observer.ActivityConfigured(new StubExecuteActivityConfigurator<TActivity, TArguments>(), compensateAddress);
                else
                    observer.ExecuteActivityConfigured(new StubExecuteActivityConfigurator<TActivity, TArguments>());
            }
        });
    }

    public void CompensateActivity<TActivity, TLog>()
        where TActivity : class, ICompensateActivity<TLog>
        where TLog : class
    {
        AddRegistration((_, _) =>
        {
            foreach (var observer in _activityObservers)
                observer.CompensateActivityConfigured(new StubCompensateActivityConfigurator<TActivity, TLog>());
        });
    }

    /// <summary>
    /// Adds what is connected to the endpoint when the bus is created.
    /// </summary>
    public void AddRegistration(Action<StubReceiveEndpoint, IServiceProvider> registration)
    {
        _registrations.Add(registration);
    }

    public void Apply(StubReceiveEndpoint endpoint, IServiceProvider provider)
    {
        foreach (var registration in _registrations)
            registration(endpoint, provider);
    }

    static readonly MethodInfo ConsumerMessageConfiguredMethod =
        typeof(StubReceiveEndpointConfigurator).GetMethod(nameof(ConsumerMessageConfigured), BindingFlags.NonPublic | BindingFlags.Instance)!;

    void ConsumerMessageConfigured<TConsumer, TMessage>()
        where TConsumer : class
        where TMessage : class
    {
        foreach (var observer in _consumerObservers)
            observer.ConsumerMessageConfigured(new StubConsumerMessageConfigurator<TConsumer, TMessage>());
    }

    static ConnectHandle Connect<T>(List<T> observers, T observer)
    {
        observers.Add(observer);

        return new StubConnectHandle(() => observers.Remove(observer));
    }
}
