/*
 * Gathers metadata for a single receive endpoint as its consumers, job consumers, sagas, handlers
 * and activities are configured, and tracks whether the endpoint is running. Type callbacks file
 * an entry into a type-keyed map or a list. Message callbacks then attach message metadata, shared
 * through BusMetadata, both to that entry and to the endpoint's message-type map. A consumer
 * message is attached only if its consumer was filed first. On Ready the observer records the
 * endpoint and can connect metrics observers, while Completed and Faulted clear the started flag.
 */
namespace MassTransit.Metadata;

using Configuration;
using JobService;
using SagaStateMachine;


public class EndpointMetadataObserver :
    IReceiveEndpointObserver,
    IConsumerConfigurationObserver,
    ISagaConfigurationObserver,
    IActivityConfigurationObserver,
    IHandlerConfigurationObserver
{
    readonly BusMetadata _busMetadata;
    readonly IEndpointMetricsObserverFactory _metricsObserverFactory;

    readonly ReceiveEndpointMetadata _metadata;

    /// <summary>
    /// These handles are kept so that a repeated Ready call does not connect a second set of
    /// metrics observers.
    /// </summary>
    ConnectHandle _publishObserverHandle;
    ConnectHandle _receiveObserverHandle;
    ConnectHandle _sendObserverHandle;

    public EndpointMetadataObserver(BusMetadata busMetadata, ReceiveEndpointMetadata metadata,
        IEndpointMetricsObserverFactory metricsObserverFactory = null)
    {
        _busMetadata = busMetadata;
        _metadata = metadata;
        _metricsObserverFactory = metricsObserverFactory;
    }

    public void ActivityConfigured<TActivity, TArguments>(IExecuteActivityConfigurator<TActivity, TArguments> configurator, Uri compensateAddress)
        where TActivity : class, IExecuteActivity<TArguments>
        where TArguments : class
    {
        // Activities go into a list rather than a map, so configuring the same activity twice
        // records it twice.
        var activityMetadata = new ActivityMetadata(typeof(TActivity), TypeCache<TActivity>.ShortName,
            new MessageMetadata(typeof(TArguments), TypeCache<TArguments>.ShortName), compensateAddress);

        _metadata.ExecuteActivities.Add(activityMetadata);
    }

    public void ExecuteActivityConfigured<TActivity, TArguments>(IExecuteActivityConfigurator<TActivity, TArguments> configurator)
        where TActivity : class, IExecuteActivity<TArguments>
        where TArguments : class
    {
        // An execute-only activity has no compensate address, so null is recorded for it.
        var activityMetadata = new ActivityMetadata(typeof(TActivity), TypeCache<TActivity>.ShortName,
            new MessageMetadata(typeof(TArguments), TypeCache<TArguments>.ShortName), null);

        _metadata.ExecuteActivities.Add(activityMetadata);
    }

    public void CompensateActivityConfigured<TActivity, TLog>(ICompensateActivityConfigurator<TActivity, TLog> configurator)
        where TActivity : class, ICompensateActivity<TLog>
        where TLog : class
    {
        // Compensate activities are described by their log type instead of an arguments type.
        var activityMetadata = new ActivityMetadata(typeof(TActivity), TypeCache<TActivity>.ShortName,
            new MessageMetadata(typeof(TLog), TypeCache<TLog>.ShortName));

        _metadata.CompensateActivities.Add(activityMetadata);
    }

    public void ConsumerConfigured<TConsumer>(IConsumerConfigurator<TConsumer> configurator)
        where TConsumer : class
    {
        var consumerType = typeof(TConsumer);

        // Any closed StartJobConsumer<T>, for example StartJobConsumer<X>, is filed under
        // JobConsumers, and every other consumer goes under Consumers. Both maps are keyed by
        // type, so configuring the same consumer again replaces its entry.
        if (consumerType.IsGenericType && consumerType.GetGenericTypeDefinition() == typeof(StartJobConsumer<>))
        {
            var jobConsumerMetadata = new JobConsumerMetadata(consumerType, TypeCache<TConsumer>.ShortName);

            _metadata.JobConsumers[consumerType] = jobConsumerMetadata;
        }
        else
        {
            var consumerMetadata = new ConsumerMetadata(consumerType, TypeCache<TConsumer>.ShortName);

            _metadata.Consumers[consumerType] = consumerMetadata;
        }
    }

    public void ConsumerMessageConfigured<TConsumer, TMessage>(IConsumerMessageConfigurator<TConsumer, TMessage> configurator)
        where TConsumer : class
        where TMessage : class
    {
        var consumerType = typeof(TConsumer);
        // Matched as in ConsumerConfigured, so the message is routed to the same map its consumer
        // was filed in, whatever message type the job consumer is configured for.
        if (consumerType.IsGenericType && consumerType.GetGenericTypeDefinition() == typeof(StartJobConsumer<>))
        {
            // If the consumer was never filed, the message is dropped and is not added to the
            // endpoint's MessageTypes either.
            if (_metadata.JobConsumers.TryGetValue(typeof(TConsumer), out var jobConsumerMetadata))
            {
                var messageType = typeof(TMessage);
                var messageMetadata = _busMetadata.GetMessageMetadata<TMessage>();

                jobConsumerMetadata.Messages[messageType] = messageMetadata;

                _metadata.MessageTypes[messageType] = messageMetadata;
            }
        }
        else
        {
            if (_metadata.Consumers.TryGetValue(typeof(TConsumer), out var consumerMetadata))
            {
                var messageType = typeof(TMessage);
                var messageMetadata = _busMetadata.GetMessageMetadata<TMessage>();

                consumerMetadata.Messages[messageType] = messageMetadata;

                _metadata.MessageTypes[messageType] = messageMetadata;
            }
        }
    }

    public void HandlerConfigured<TMessage>(IHandlerConfigurator<TMessage> configurator)
        where TMessage : class
    {
        // Each handler is stored in a list, and its message type is registered on the endpoint as
        // well.
        var messageMetadata = _busMetadata.GetMessageMetadata<TMessage>();
        var handlerMetadata = new HandlerMetadata(messageMetadata);

        _metadata.Handlers.Add(handlerMetadata);

        _metadata.MessageTypes[typeof(TMessage)] = messageMetadata;
    }

    public void SagaConfigured<TSaga>(ISagaConfigurator<TSaga> configurator)
        where TSaga : class, ISaga
    {
        var sagaType = typeof(TSaga);

        // A type already registered as a state machine saga is not filed again as a plain saga.
        if (_metadata.SagaStateMachines.TryGetValue(sagaType, out _))
            return;

        var sagaMetadata = new SagaMetadata(sagaType, TypeCache<TSaga>.ShortName);

        _metadata.Sagas[sagaType] = sagaMetadata;
    }

    public void StateMachineSagaConfigured<TInstance>(ISagaConfigurator<TInstance> configurator, SagaStateMachine<TInstance> stateMachine)
        where TInstance : class, ISaga, SagaStateMachineInstance
    {
        var sagaType = typeof(TInstance);

        var sagaStateMachineMetadata = new ConfiguredSagaStateMachineMetadata<TInstance>(stateMachine);

        _metadata.SagaStateMachines[sagaType] = sagaStateMachineMetadata;

        // Removing the plain entry leaves the type only in SagaStateMachines, whichever of the two
        // saga callbacks ran first.
        _metadata.Sagas.Remove(sagaType);
    }

    public void SagaMessageConfigured<TSaga, TMessage>(ISagaMessageConfigurator<TSaga, TMessage> configurator)
        where TSaga : class, ISaga
        where TMessage : class
    {
        var messageType = typeof(TMessage);
        var messageMetadata = _busMetadata.GetMessageMetadata(messageType);
        // The state machine map is checked first, because a type can appear in only one of the two
        // saga maps.
        if (_metadata.SagaStateMachines.TryGetValue(typeof(TSaga), out var sagaStateMachineMetadata))
        {
            sagaStateMachineMetadata.Messages[messageType] = messageMetadata;
        }
        else if (_metadata.Sagas.TryGetValue(typeof(TSaga), out var sagaMetadata))
        {
            sagaMetadata.Messages[messageType] = messageMetadata;
        }

        // The message type is recorded even when the saga is in neither map.
        _metadata.MessageTypes[messageType] = messageMetadata;
    }

    public Task Ready(ReceiveEndpointReady ready)
    {
        // IsStarted is copied from the ready event rather than forced to true.
        _metadata.IsStarted = ready.IsStarted;

        // The first endpoint reference is kept, and later Ready calls do not replace it.
        _metadata.ReceiveEndpoint ??= ready.ReceiveEndpoint;

        if (_metricsObserverFactory != null)
        {
            // Each ??= connects its observer kind at most once, and only when a metrics factory
            // was supplied.
            _receiveObserverHandle ??= ready.ReceiveEndpoint.ConnectReceiveObserver(_metricsObserverFactory.CreateReceiveObserver(_busMetadata, _metadata));
            _publishObserverHandle ??= ready.ReceiveEndpoint.ConnectPublishObserver(_metricsObserverFactory.CreatePublishObserver(_busMetadata, _metadata));
            _sendObserverHandle ??= ready.ReceiveEndpoint.ConnectSendObserver(_metricsObserverFactory.CreateSendObserver(_busMetadata, _metadata));
        }

        return Task.CompletedTask;
    }

    public Task Stopping(ReceiveEndpointStopping stopping)
    {
        return Task.CompletedTask;
    }

    public Task Completed(ReceiveEndpointCompleted completed)
    {
        _metadata.IsStarted = false;
        // Delivery counts are captured only when the endpoint completes, and Faulted leaves the
        // earlier values untouched.
        _metadata.DeliveryCount = completed.DeliveryCount;
        _metadata.ConcurrentDeliveryCount = completed.ConcurrentDeliveryCount;

        return Task.CompletedTask;
    }

    public Task Faulted(ReceiveEndpointFaulted faulted)
    {
        _metadata.IsStarted = false;

        return Task.CompletedTask;
    }
}
