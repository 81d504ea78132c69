/*
 * Checks the dashboard's state machine routes on the shared example host. It covers listing the
 * single machine and its appearance in live metrics after an order is posted. It also covers the
 * state-event-state transition graph, and the 404 and 400 answers for an unknown machine and a
 * blank bus name.
 */
namespace MassTransit.Tests.StateMachines;

using System.Net;
using Dashboard;


public class StateMachineRouteTests :
    IClassFixture<ExampleHost>
{
    const string Api = "/masstransit/api/buses";
    readonly ExampleHost _host;

    public StateMachineRouteTests(ExampleHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task State_machines_list_the_machine_with_its_endpoint_and_event_messages()
    {
        // Single fails unless the bus reports exactly one state machine.
        var machine = (await _host.Get($"{Api}/bus/state-machines")).EnumerateArray().Single();

        Assert.Equal("OrderStateMachine", machine.GetProperty("stateMachineTypeName").GetString());
        Assert.Equal("OrderState", machine.GetProperty("instanceTypeName").GetString());
        Assert.Equal(["order-state"], machine.GetProperty("endpointNames").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(["OrderAccepted", "OrderSubmitted"], machine.GetProperty("messageTypes").EnumerateArray().Select(x => x.GetString()));

        // Posting an order gives the machine a message to handle. GetUntil then polls the metrics
        // until the machine appears as a component.
        await _host.Post("/orders?quantity=1");
        var metrics = await _host.GetUntil($"{Api}/bus/metrics", x => x.GetProperty("components").EnumerateArray()
            .Any(c => c.GetProperty("name").GetString() == "OrderStateMachine"));
        var component = metrics.GetProperty("components").EnumerateArray().Single(x => x.GetProperty("name").GetString() == "OrderStateMachine");
        Assert.Equal("state-machine", component.GetProperty("category").GetString());
    }

    [Fact]
    public async Task The_graph_links_each_state_through_its_event_to_the_next_state()
    {
        var id = (await _host.Get($"{Api}/bus/state-machines"))[0].GetProperty("stateMachineId").GetString();

        var graph = await _host.Get($"{Api}/bus/state-machines/{id}/graph");

        // Each node is rendered as kind:label:targetTypeName and keyed by id. An edge that points
        // to an unknown id throws here.
        var nodes = graph.GetProperty("nodes").EnumerateArray()
            .ToDictionary(x => x.GetProperty("id").GetString()!, x => $"{x.GetProperty("kind").GetString()}:{x.GetProperty("label").GetString()}:{x.GetProperty("targetTypeName").GetString()}");
        var edges = graph.GetProperty("edges").EnumerateArray()
            .Select(x => $"{nodes[x.GetProperty("source").GetString()!]} -> {nodes[x.GetProperty("target").GetString()!]}");

        // The edges are compared in order. Event nodes carry the message type, and state nodes
        // carry the instance type.
        Assert.Equal([
            "state:Initial:OrderState -> event:OrderSubmitted:OrderSubmitted",
            "event:OrderSubmitted:OrderSubmitted -> state:Submitted:OrderState",
            "state:Submitted:OrderState -> event:OrderAccepted:OrderAccepted",
            "event:OrderAccepted:OrderAccepted -> state:Accepted:OrderState"
        ], edges);
    }

    [Fact]
    public async Task An_unknown_machine_is_not_found_and_a_blank_bus_is_a_bad_request()
    {
        var client = _host.CreateClient();

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/bus/state-machines/unknown/graph")).StatusCode);
        // A bus name of a single space is rejected with 400 before any machine lookup could return
        // 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{Api}/%20/state-machines/unknown/graph")).StatusCode);
    }
}
