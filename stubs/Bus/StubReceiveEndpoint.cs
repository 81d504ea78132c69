// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using System.Diagnostics;
using MassTransit;
using MassTransit.Configuration;
using MassTransit.Util;


/// <summary>
/// A receive endpoint of the in-process bus. Messages of the types its pipes consume are delivered to
/// each pipe in turn, with the receive observers told of every receive and consume; while the endpoint
/// is stopped, messages wait and are delivered when it starts again.
/// </summary>
public class StubReceiveEndpoint :
    IReceiveEndpoint
{
    readonly StubBus _bus;
    readonly StubReceiveEndpointConfigurator _configurator;
    readonly List<Func<Task>> _pending = new();
    readonly Dictionary<Type, List<(object Pipe, string ConsumerType)>> _pipes = new();
    readonly List<IPublishObserver> _publishObservers = new();
    readonly List<IReceiveObserver> _receiveObservers = new();
    readonly List<ISendObserver> _sendObservers = new();
    int _concurrentDeliveryCount;
    int _deliveryCount;
    int _deliveringCount;
    bool _started;

    public StubReceiveEndpoint(StubBus bus, StubReceiveEndpointConfigurator configurator)
    {
        _bus = bus;
        _configurator = configurator;
    }

    public Uri InputAddress => _configurator.InputAddress;

    public bool Consumes(Type messageType)
    {
        lock (_pipes)
            return _pipes.ContainsKey(messageType);
    }

    public ConnectHandle ConnectReceiveObserver(IReceiveObserver observer) => Connect(_receiveObservers, observer);

    public ConnectHandle ConnectPublishObserver(IPublishObserver observer) => Connect(_publishObservers, observer);

    public ConnectHandle ConnectSendObserver(ISendObserver observer) => Connect(_sendObservers, observer);

    public IPublishObserver[] PublishObservers => Snapshot(_publishObservers);
    public ISendObserver[] SendObservers => Snapshot(_sendObservers);

    /// <summary>
    /// The connector for the pipes of one consumer type, named as the consume observers report it.
    /// </summary>
    public IConsumePipeConnector ForConsumer(string consumerType)
    {
        return new ConsumerConnector(this, consumerType);
    }

    public ConnectHandle ConnectConsumePipe<T>(IPipe<ConsumeContext<T>> pipe, string consumerType)
        where T : class
    {
        lock (_pipes)
        {
            if (!_pipes.TryGetValue(typeof(T), out var pipes))
                _pipes[typeof(T)] = pipes = new List<(object, string)>();

            pipes.Add((pipe, consumerType));
        }

        return new StubConnectHandle(() =>
        {
            lock (_pipes)
                _pipes[typeof(T)].RemoveAll(x => x.Pipe == pipe);
        });
    }

    /// <summary>
    /// The cancellation token is ignored, and Ready completes only after the messages held while
    /// stopped have been delivered.
    /// </summary>
    public ReceiveEndpointHandle Start(CancellationToken cancellationToken = default)
    {
        return new Handle(StartEndpoint());
    }

    /// <summary>
    /// Stop returns without waiting for deliveries already running, whereas a MassTransit endpoint
    /// waits for active consumers to finish.
    /// </summary>
    public async Task Stop(CancellationToken cancellationToken = default)
    {
        var @event = new StubReceiveEndpointEvent(this, false, _deliveryCount, _concurrentDeliveryCount);
        foreach (var observer in Snapshot(_configurator.EndpointObservers))
            await observer.Stopping(@event).ConfigureAwait(false);

        lock (_pending)
            _started = false;

        foreach (var observer in Snapshot(_configurator.EndpointObservers))
            await observer.Completed(@event).ConfigureAwait(false);
    }

    /// <summary>
    /// Delivers the message to every pipe of its type, or keeps it until the endpoint is started.
    /// </summary>
    public async Task Deliver<T>(T message, StubEnvelope envelope)
        where T : class
    {
        lock (_pending)
        {
            if (!_started)
            {
                _pending.Add(() => Deliver(message, envelope));
                return;
            }
        }

        (object Pipe, string ConsumerType)[] pipes;
        lock (_pipes)
            pipes = _pipes.TryGetValue(typeof(T), out var list) ? list.ToArray() : [];

        var concurrent = Interlocked.Increment(ref _deliveringCount);
        InterlockedMax(ref _concurrentDeliveryCount, concurrent);
        Interlocked.Increment(ref _deliveryCount);
        try
        {
            var receiveContext = new StubReceiveContext(InputAddress);
            var observers = Snapshot(_receiveObservers);
            foreach (var observer in observers)
                await observer.PreReceive(receiveContext).ConfigureAwait(false);

            foreach (var (pipe, consumerType) in pipes)
            {
                var context = new StubConsumeContext<T>(_bus, this, receiveContext, message, envelope);
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    await ((IPipe<ConsumeContext<T>>)pipe).Send(context).ConfigureAwait(false);

                    foreach (var observer in observers)
                        await observer.PostConsume(context, stopwatch.Elapsed, consumerType).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // The fault is only reported to observers and then swallowed, so later pipes
                    // still run; unlike MassTransit, there is no retry, no Fault message and no
                    // move to an error queue.
                    foreach (var observer in observers)
                        await observer.ConsumeFault(context, stopwatch.Elapsed, consumerType, exception).ConfigureAwait(false);
                }
            }

            foreach (var observer in observers)
                await observer.PostReceive(receiveContext).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _deliveringCount);
        }
    }

    async Task<ReceiveEndpointReady> StartEndpoint()
    {
        Func<Task>[] pending;
        lock (_pending)
        {
            _started = true;
            pending = _pending.ToArray();
            _pending.Clear();
        }

        var ready = new StubReceiveEndpointEvent(this, true, _deliveryCount, _concurrentDeliveryCount);
        foreach (var observer in Snapshot(_configurator.EndpointObservers))
            await observer.Ready(ready).ConfigureAwait(false);

        foreach (var deliver in pending)
            await deliver().ConfigureAwait(false);

        return ready;
    }

    static void InterlockedMax(ref int target, int value)
    {
        int current;
        while ((current = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, current) != current)
        {
        }
    }

    static T[] Snapshot<T>(IReadOnlyList<T> list)
    {
        lock (list)
            return list.ToArray();
    }

    static ConnectHandle Connect<T>(List<T> observers, T observer)
    {
        lock (observers)
            observers.Add(observer);

        return new StubConnectHandle(() =>
        {
            lock (observers)
                observers.Remove(observer);
        });
    }


    class ConsumerConnector :
        IConsumePipeConnector
    {
        readonly string _consumerType;
        readonly StubReceiveEndpoint _endpoint;

        public ConsumerConnector(StubReceiveEndpoint endpoint, string consumerType)
        {
            _endpoint = endpoint;
            _consumerType = consumerType;
        }

        public ConnectHandle ConnectConsumePipe<T>(IPipe<ConsumeContext<T>> pipe)
            where T : class
        {
            return _endpoint.ConnectConsumePipe(pipe, _consumerType);
        }
    }


    class Handle :
        ReceiveEndpointHandle
    {
        public Handle(Task<ReceiveEndpointReady> ready)
        {
            Ready = ready;
        }

        public Task<ReceiveEndpointReady> Ready { get; }
    }
}
