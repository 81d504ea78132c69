/*
 * Exercises the dashboard's bus routes against the example host: listing buses and endpoints,
 * stopping and restarting an endpoint, metrics and flow with their event streams, and error status
 * codes. xUnit's class fixture shares one host across every test in the class, so counters and
 * orders carry over between tests. For that reason most counts are checked with lower bounds or
 * against a value read just before. Row and ConsumedAt pick one endpoint's row out of the
 * dashboard overview, and ReadFirstEvent reads the opening lines of a streamed response.
 */
namespace MassTransit.Tests.Dashboard;

using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;


public class BusRouteTests :
    IClassFixture<ExampleHost>
{
    const string Api = "/masstransit/api/buses";
    readonly ExampleHost _host;

    public BusRouteTests(ExampleHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Buses_list_the_bus_and_its_endpoints_with_what_they_consume()
    {
        // Indexing [0] throws if the list is empty, so this also fails when no bus is registered.
        var buses = await _host.Get(Api);
        Assert.Equal("bus", buses[0].GetProperty("busName").GetString());

        var bus = await _host.Get($"{Api}/bus");
        Assert.Contains(bus.GetProperty("endpoints").EnumerateArray(), x => x.GetProperty("name").GetString() == "submit-order");

        var endpoints = await _host.Get($"{Api}/bus/endpoints");
        // Single throws on zero or on several matches, so a duplicated endpoint name fails the
        // test as well.
        var activity = endpoints.EnumerateArray().Single(x => x.GetProperty("name").GetString() == "allocate-inventory_execute");
        Assert.Equal("allocate-inventory_compensate", activity.GetProperty("executeActivities")[0].GetProperty("compensationAddress").GetString());

        var endpoint = await _host.Get($"{Api}/bus/endpoints/submit-order");
        Assert.Equal("SubmitOrderConsumer", endpoint.GetProperty("consumers")[0].GetProperty("typeName").GetString());
        Assert.Equal("SubmitOrder", endpoint.GetProperty("messageTypes")[0].GetProperty("typeName").GetString());
    }

    [Fact]
    public async Task A_stopped_endpoint_keeps_its_messages_until_it_is_started_again()
    {
        // The test checks both the stop response and a fresh read of the endpoint, so the state
        // must also persist beyond the reply.
        var stopped = await _host.Post($"{Api}/bus/endpoints/order-audit/stop");
        Assert.False(stopped.GetProperty("isStarted").GetBoolean());
        Assert.False((await _host.Get($"{Api}/bus/endpoints/order-audit")).GetProperty("isStarted").GetBoolean());

        // Reads the count, sends one order and waits 300 ms: a stopped endpoint must not consume
        // in that window. The fixed delay only proves nothing was consumed within it.
        var before = await ConsumedAt("order-audit");
        await _host.Post("/orders?quantity=1");
        await Task.Delay(300);
        Assert.Equal(before, await ConsumedAt("order-audit"));

        var started = await _host.Post($"{Api}/bus/endpoints/order-audit/start");
        Assert.True(started.GetProperty("isStarted").GetBoolean());

        // GetUntil retries until the count passes the earlier value, or gives up after 51 reads
        // 100 ms apart. If it gives up, the last answer is returned and the asserts below fail.
        // Example: before = 4, so exactly 5 is expected, meaning the order held while stopped is
        // consumed once.
        var overview = await _host.GetUntil("/masstransit/api/dashboard/overview", x => Row(x, "order-audit").GetProperty("consumed").GetInt64() > before);
        Assert.True(Row(overview, "order-audit").GetProperty("isStarted").GetBoolean());
        Assert.Equal(before + 1, Row(overview, "order-audit").GetProperty("consumed").GetInt64());
    }

    [Fact]
    public async Task Metrics_count_consumes_faults_and_components_after_orders()
    {
        // The test expects these two orders together to produce at least one fault, which it later
        // finds on the SubmitOrderConsumer component.
        await _host.Post("/orders?quantity=2");
        await _host.Post("/orders?quantity=0");

        // Telemetry is recorded in the background, so the test waits until both the fault and the
        // send show up.
        var metrics = await _host.GetUntil($"{Api}/bus/metrics", x => x.GetProperty("totals").GetProperty("faulted").GetInt64() > 0
            && x.GetProperty("totals").GetProperty("sent").GetInt64() > 0);

        var totals = metrics.GetProperty("totals");
        // Lower bounds only, because the other tests on the shared host also add to these totals.
        Assert.True(totals.GetProperty("consumed").GetInt64() >= 2);
        Assert.True(totals.GetProperty("published").GetInt64() >= 1);
        Assert.True(metrics.GetProperty("rates").GetProperty("consumedPerSecond").GetDouble() > 0);
        var component = metrics.GetProperty("components").EnumerateArray().Single(x => x.GetProperty("name").GetString() == "SubmitOrderConsumer");
        Assert.Equal("consumer", component.GetProperty("category").GetString());
        Assert.True(component.GetProperty("faulted").GetInt64() >= 1);

        // The stream's first event must start with its id, its event name and a JSON data line,
        // each on its own line.
        Assert.StartsWith("id: 1\nevent: metrics\ndata: {", await ReadFirstEvent($"{Api}/bus/metrics/stream"));
    }

    [Fact]
    public async Task Flow_draws_the_publish_and_the_send_of_the_consumer()
    {
        await _host.Post("/orders?quantity=3");

        // Edges appear asynchronously after the order, so the test polls until at least three are
        // present.
        var flow = await _host.GetUntil($"{Api}/bus/flow", x => x.GetProperty("edges").GetArrayLength() >= 3);
        var edges = flow.GetProperty("edges").EnumerateArray().Select(x => x.GetProperty("id").GetString()).ToList();

        // Edge ids take the form source->target:kind. The send target is fixed, so it is matched
        // exactly; the publish target is matched only by its prefix and suffix.
        Assert.Contains("endpoint:submit-order->endpoint:order-audit:send", edges);
        Assert.Contains(edges, x => x!.StartsWith("endpoint:submit-order->") && x.EndsWith(":publish"));

        Assert.StartsWith("id: 1\nevent: flow\ndata: {", await ReadFirstEvent($"{Api}/bus/flow/stream"));
    }

    [Fact]
    public async Task Bad_input_is_answered_with_not_found_or_bad_request()
    {
        // A raw client is used here because Get calls EnsureSuccessStatusCode and would throw on
        // these error codes.
        var client = _host.CreateClient();

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/unknown")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/unknown/endpoints")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/bus/endpoints/unknown")).StatusCode);
        // A window given as text rather than a number is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{Api}/bus/metrics?windowSeconds=ten")).StatusCode);

        // WithWebHostBuilder builds a separate host, leaving the shared one untouched, and using
        // disposes it. PostConfigure runs after the app's own configuration, so metrics end up
        // disabled and the route answers 404.
        using var disabled = _host.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
            services.PostConfigure<MassTransitDashboardOptions>(options => options.Metrics.Enabled = false)));
        Assert.Equal(HttpStatusCode.NotFound, (await disabled.CreateClient().GetAsync($"{Api}/bus/metrics")).StatusCode);
    }

    async Task<long> ConsumedAt(string endpointName)
    {
        // Reads the consumed counter from the endpoint's row in the dashboard overview.
        return Row(await _host.Get("/masstransit/api/dashboard/overview"), endpointName).GetProperty("consumed").GetInt64();
    }

    static JsonElement Row(JsonElement overview, string endpointName)
    {
        // Single requires exactly one row per endpoint name and throws otherwise.
        return overview.GetProperty("rows").EnumerateArray().Single(x => x.GetProperty("endpointName").GetString() == endpointName);
    }

    async Task<string> ReadFirstEvent(string path)
    {
        // The ten-second limit makes a stream that never writes fail the test instead of hanging
        // it.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // ResponseHeadersRead returns as soon as the headers arrive, so the open-ended event body
        // is read as it streams instead of buffered to an end that never comes.
        using var response = await _host.CreateClient().GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellation.Token));

        // Joins the first three lines with \n to match the asserted prefix. At end of stream
        // ReadLineAsync returns null, which becomes an empty part.
        return $"{await reader.ReadLineAsync(cancellation.Token)}\n{await reader.ReadLineAsync(cancellation.Token)}\n{await reader.ReadLineAsync(cancellation.Token)}";
    }
}
