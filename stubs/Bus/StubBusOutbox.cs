// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


/// <summary>
/// The bus outbox of a scope: while its mode is Scoped, what is published through the scope is held,
/// then delivered on Commit or dropped on Abort; otherwise it is published at once.
/// </summary>
public class StubBusOutbox :
    IBusOutboxContext,
    ITransactionalOutbox,
    IPublishEndpoint
{
    readonly StubBus _bus;
    readonly List<Func<Task>> _held = new();

    public StubBusOutbox(StubBus bus)
    {
        _bus = bus;
    }

    public BusOutboxMode Mode { get; set; } = BusOutboxMode.Disabled;

    public Task Publish<T>(T message, CancellationToken cancellationToken = default)
        where T : class
    {
        if (Mode != BusOutboxMode.Scoped)
            return _bus.Publish(message, cancellationToken);

        lock (_held)
            _held.Add(() => _bus.Publish(message, cancellationToken));

        return Task.CompletedTask;
    }

    public async Task Commit(CancellationToken cancellationToken = default)
    {
        foreach (var publish in Take())
            await publish().ConfigureAwait(false);
    }

    public Task Abort(CancellationToken cancellationToken = default)
    {
        Take();

        return Task.CompletedTask;
    }

    Func<Task>[] Take()
    {
        lock (_held)
        {
            var held = _held.ToArray();
            _held.Clear();

            return held;
        }
    }
}
