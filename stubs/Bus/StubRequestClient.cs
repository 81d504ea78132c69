// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;
using MassTransit.Util;


/// <summary>
/// Publishes the request and waits, up to the timeout, for the first consumer that responds.
/// </summary>
public class StubRequestClient<TRequest> :
    IRequestClient<TRequest>
    where TRequest : class
{
    readonly StubBus _bus;
    readonly TimeSpan _timeout;

    public StubRequestClient(StubBus bus, TimeSpan timeout)
    {
        _bus = bus;
        _timeout = timeout;
    }

    public async Task<Response<T>> GetResponse<T>(object values, CancellationToken cancellationToken = default)
        where T : class
    {
        var response = TaskUtil.GetTask<object>();
        var envelope = new StubEnvelope(_bus.HostAddress, _bus.GetPublishAddress<TRequest>(), Guid.NewGuid(), DateTime.UtcNow, message =>
        {
            response.TrySetResult(message);
            return Task.CompletedTask;
        });

        await _bus.Publish(StubMessageInitializer.Create<TRequest>(values), envelope).ConfigureAwait(false);

        var message = await response.Task.WaitAsync(_timeout, cancellationToken).ConfigureAwait(false);

        return new StubResponse<T>((T)message);
    }
}
