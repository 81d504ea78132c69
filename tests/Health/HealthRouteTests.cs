/*
 * Checks the dashboard health route: in each scope a single "bus" check is Healthy while the
 * endpoints run, and an unknown scope is rejected. Stopping one endpoint degrades the check and
 * names that endpoint; stopping all of them turns the answer into 503 Unhealthy. The stopping test
 * builds its own host, so the shared fixture keeps its endpoints running for the other tests.
 */
namespace MassTransit.Tests.Health;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dashboard;


public class HealthRouteTests :
    IClassFixture<ExampleHost>
{
    const string Api = "/masstransit/api";
    readonly ExampleHost _host;

    public HealthRouteTests(ExampleHost host)
    {
        _host = host;
    }

    [Theory]
    [InlineData("all")]
    [InlineData("ready")]
    [InlineData("live")]
    public async Task The_bus_check_is_healthy_in_each_scope_while_every_endpoint_runs(string scope)
    {
        var health = await _host.Get($"{Api}/health?scope={scope}");

        Assert.Equal("Healthy", health.GetProperty("status").GetString());
        var entry = health.GetProperty("entries").EnumerateArray().Single();
        Assert.Equal("bus", entry.GetProperty("name").GetString());
        // Assert.Equal on sequences compares element by element, so the tags must come in exactly
        // this order.
        Assert.Equal(["live", "ready"], entry.GetProperty("tags").EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public async Task An_unknown_scope_is_a_bad_request()
    {
        // Any scope other than the three above, such as "startup", is expected to be answered with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.CreateClient().GetAsync($"{Api}/health?scope=startup")).StatusCode);
    }

    [Fact]
    public async Task A_stopped_endpoint_degrades_the_bus_and_with_all_stopped_the_answer_is_503()
    {
        // A private host, disposed by await using, so stopping endpoints cannot affect tests that
        // share the fixture.
        await using var host = new ExampleHost();
        // Names are collected before anything is stopped, so the loop below reaches every
        // endpoint, order-audit included again.
        var names = (await host.Get($"{Api}/buses/bus/endpoints")).EnumerateArray().Select(x => x.GetProperty("name").GetString()).ToList();

        await host.Post($"{Api}/buses/bus/endpoints/order-audit/stop");
        var degraded = (await host.Get($"{Api}/health")).GetProperty("entries")[0];
        Assert.Equal("Degraded", degraded.GetProperty("status").GetString());
        Assert.Contains("order-audit", degraded.GetProperty("description").GetString());
        // Only the stopped endpoint is listed in the degraded entry.
        Assert.Equal(["order-audit"], degraded.GetProperty("endpoints").EnumerateArray().Select(x => x.GetProperty("name").GetString()));

        foreach (var name in names)
            await host.Post($"{Api}/buses/bus/endpoints/{name}/stop");

        // A raw client is used because Get would throw on the 503.
        var response = await host.CreateClient().GetAsync($"{Api}/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("Unhealthy", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
    }
}
