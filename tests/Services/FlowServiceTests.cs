/*
 * Records one consumed message with flow tracking enabled. It then checks that the destination
 * address node takes its type from the word in the address name: topic, exchange or queue.
 */
namespace MassTransit.Tests.Services;

using MassTransit.AspNetCore.Services;
using Microsoft.Extensions.Options;


public class FlowServiceTests
{
    [Theory]
    [InlineData("sb://host/order--topic", "topic")]
    [InlineData("sb://host/order--exchange", "exchange")]
    [InlineData("sb://host/order--queue", "queue")]
    public void An_address_node_is_typed_by_the_word_in_its_name(string destinationAddress, string type)
    {
        var flow = new FlowService(Options.Create(new MassTransitDashboardOptions { Flow = { Enabled = true } }));

        flow.RecordConsumed("bus", "orders", new Uri("sb://host/orders"), null, new Uri(destinationAddress), null, "OrderSubmitted");

        // The snapshot must hold exactly one node besides the consuming endpoint, and that node is
        // the destination.
        Assert.Equal(type, flow.GetSnapshot("bus").Nodes.Single(x => x.Id != "endpoint:orders").Type);
    }
}
