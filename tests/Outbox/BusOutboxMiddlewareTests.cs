/*
 * Drives the example host over HTTP and counts what the submit-order endpoint has consumed, using
 * its row in the dashboard overview. Each test reads that count before sending a request and
 * compares it with the count afterwards. The host is shared by every test in the class, so the
 * counts are relative to the starting value and never absolute. Together the tests show three
 * outcomes. An outboxed publish arrives after the handler succeeds. It is dropped when the handler
 * throws. It goes out at once when DisableBusOutbox is applied.
 */
namespace MassTransit.Tests.Outbox;

using System.Net;
using System.Text.Json;
using MassTransit.Tests.Dashboard;


public class BusOutboxMiddlewareTests :
    IClassFixture<ExampleHost>
{
    readonly ExampleHost _host;

    public BusOutboxMiddlewareTests(ExampleHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task A_route_with_the_outbox_delivers_its_publish_after_the_handler_returns()
    {
        var before = await SubmittedOrders();

        await _host.Post("/orders?quantity=1");

        // The read polls until the count rises above its starting value, then checks that it rose
        // by exactly one.
        Assert.Equal(before + 1, await SubmittedOrders(x => x > before));
    }

    [Fact]
    public async Task A_throwing_handler_has_its_publish_dropped()
    {
        var before = await SubmittedOrders();

        Assert.Equal(HttpStatusCode.InternalServerError, (await _host.CreateClient().PostAsync("/orders/rejected", null)).StatusCode);
        // Gives any publish that did escape time to be consumed, so the equality below can catch
        // it.
        await Task.Delay(300);

        Assert.Equal(before, await SubmittedOrders());
    }

    [Fact]
    public async Task DisableBusOutbox_wins_over_EnableBusOutbox_so_the_publish_goes_out_at_once()
    {
        var before = await SubmittedOrders();

        Assert.Equal(HttpStatusCode.InternalServerError, (await _host.CreateClient().PostAsync("/orders/rejected/unbuffered", null)).StatusCode);

        Assert.Equal(before + 1, await SubmittedOrders(x => x > before));
    }

    async Task<long> SubmittedOrders(Func<long, bool>? condition = null)
    {
        // With no condition, the predicate is always true, so the first overview response is
        // returned.
        var overview = await _host.GetUntil("/masstransit/api/dashboard/overview", x => condition?.Invoke(Consumed(x)) ?? true);

        return Consumed(overview);
    }

    static long Consumed(JsonElement overview)
    {
        // Single throws if the overview has no submit-order row, or has more than one.
        return overview.GetProperty("rows").EnumerateArray().Single(x => x.GetProperty("endpointName").GetString() == "submit-order")
            .GetProperty("consumed").GetInt64();
    }
}
