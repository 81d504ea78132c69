/*
 * Sends an OutboxMessageSendContextPipe through the stub bus from the example host. It then
 * inspects the send context the pipe filled in. The first test checks that a fully populated
 * stored message is copied onto the context. Its body bytes travel unchanged as the serializer's
 * output. The theory covers the order in which a destination is chosen when none is stored.
 */
namespace MassTransit.Tests.Outbox;

using MassTransit.Middleware;
using MassTransit.Tests.Dashboard;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Bus;


public class OutboxMessageSendContextPipeTests :
    IClassFixture<ExampleHost>
{
    readonly StubBus _bus;

    public OutboxMessageSendContextPipeTests(ExampleHost host)
    {
        _bus = host.Services.GetRequiredService<StubBus>();
    }

    [Fact]
    public async Task A_stored_message_is_sent_as_it_was_stored_without_deserializing_its_body()
    {
        var headers = new StubHeaders();
        headers.Set("Order-Source", "web");
        var message = new StoredMessage
        {
            RequestId = Guid.NewGuid(),
            CorrelationId = Guid.NewGuid(),
            ConversationId = Guid.NewGuid(),
            InitiatorId = Guid.NewGuid(),
            SourceAddress = Address("submit-order"),
            DestinationAddress = Address("order-audit"),
            ResponseAddress = Address("responses"),
            FaultAddress = Address("faults"),
            ExpirationTime = DateTime.UtcNow.AddMinutes(5),
            ContentType = "application/vnd.masstransit+json",
            MessageType = "urn:message:Example.Orders:AuditOrder;urn:message:Example.Orders:OrderEvent",
            Headers = headers,
            Properties = new Dictionary<string, object> { ["Priority"] = 2 }
        };
        // The orderId is not a valid Guid, so the send only succeeds with these exact bytes if the
        // body is passed through without being deserialized.
        byte[] body = "{\"orderId\":\"not-a-guid\"}"u8.ToArray();

        // Both the send address and the pipe's fallback address differ from the stored
        // destination. The assertions show that the stored destination wins.
        var context = await _bus.Send(Address("unknown"), new OutboxMessageSendContextPipe(message, body, Address("elsewhere")));

        Assert.Equal((message.MessageId, message.RequestId, message.CorrelationId, message.ConversationId, message.InitiatorId),
            (context.MessageId!.Value, context.RequestId, context.CorrelationId, context.ConversationId, context.InitiatorId));
        Assert.Equal((message.SourceAddress, message.DestinationAddress, message.ResponseAddress, message.FaultAddress),
            (context.SourceAddress, context.DestinationAddress, context.ResponseAddress, context.FaultAddress));
        Assert.Equal("web", context.Headers.GetAll().Single(x => x.Key == "Order-Source").Value);
        Assert.Equal(message.ContentType, context.ContentType!.MediaType);
        // The stored MessageType is split on ';' into the supported message type list.
        Assert.Equal(["urn:message:Example.Orders:AuditOrder", "urn:message:Example.Orders:OrderEvent"], context.SupportedMessageTypes);
        // The time to live is derived from the expiration time, which was set 5 minutes ahead. The
        // lower bound of 4.9 minutes allows for the time that has passed since then.
        Assert.InRange(context.TimeToLive!.Value, TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5));
        Assert.Equal(2, context.Properties["Priority"]);
        Assert.Equal(message.ContentType, context.Serializer.ContentType.MediaType);
        Assert.Equal(body, context.Serializer.GetMessageBody(context).GetBytes());
    }

    /// <summary>
    /// With a given address, that address is used. With null, the destination falls back to the
    /// address passed to Send, which is submit-order.
    /// </summary>
    [Theory]
    [InlineData("order-audit", "order-audit")]
    [InlineData(null, "submit-order")]
    public async Task Without_a_stored_destination_the_given_address_is_used_then_the_context_own(string? given, string expected)
    {
        // A null body yields an empty serialized body, as the last assertion checks.
        var pipe = new OutboxMessageSendContextPipe(new StoredMessage(), null, given == null ? null : Address(given));

        var context = await _bus.Send(Address("submit-order"), pipe);

        Assert.Equal(Address(expected), context.DestinationAddress);
        Assert.Empty(context.Serializer.GetMessageBody(context).GetBytes());
    }

    Uri Address(string name) => new(_bus.HostAddress, name);
}
