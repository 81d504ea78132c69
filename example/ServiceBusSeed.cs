namespace Example;

using System.Text.Json;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Stubs.ServiceBus;


/// <summary>
/// Fills the in-memory Service Bus namespace with what the dashboard shows: queues (one with an error
/// queue), a topic whose subscriptions carry each kind of rule and one forwards to a queue, and
/// messages, faults among them.
/// </summary>
public static class ServiceBusSeed
{
    public static void Seed(InMemoryServiceBusNamespace serviceBus)
    {
        serviceBus.AddQueue(new CreateQueueOptions("orders"));
        serviceBus.AddQueue(new CreateQueueOptions("orders_error"));
        serviceBus.AddQueue(new CreateQueueOptions("payments") { MaxDeliveryCount = 5, LockDuration = TimeSpan.FromSeconds(30) });
        serviceBus.AddQueue(new CreateQueueOptions("shipping"));

        serviceBus.AddTopic(new CreateTopicOptions("order-events"));
        serviceBus.AddSubscription(new CreateSubscriptionOptions("order-events", "orders-forward") { ForwardTo = "orders" },
            new CreateRuleOptions("large-orders", new SqlRuleFilter("Amount > 100")));
        serviceBus.AddSubscription(new CreateSubscriptionOptions("order-events", "audit"),
            new CreateRuleOptions("submitted", new CorrelationRuleFilter { Subject = "OrderSubmitted" }));
        serviceBus.AddSubscription(new CreateSubscriptionOptions("order-events", "all-events"),
            new CreateRuleOptions("all", new TrueRuleFilter()));
        serviceBus.AddSubscription(new CreateSubscriptionOptions("order-events", "paused"),
            new CreateRuleOptions("none", new FalseRuleFilter()));

        serviceBus.Send("orders", CreateMessage("Example.SubmitOrder", new { OrderId = 1001, Amount = 250.0m }));
        serviceBus.Send("orders", CreateMessage("Example.SubmitOrder", new { OrderId = 1002, Amount = 40.0m }));
        serviceBus.Send("shipping", CreateMessage("Example.ShipOrder", new { OrderId = 1000 }));
        serviceBus.Send("order-events/Subscriptions/audit", CreateMessage("Example.OrderSubmitted", new { OrderId = 1001 }));
        serviceBus.Send("order-events/Subscriptions/audit", CreateMessage("Example.OrderSubmitted", new { OrderId = 1002 }));

        // A queue with an error queue holds its faults there; the others keep them in the dead-letter subqueue.
        serviceBus.Send("orders_error", CreateFault("Example.SubmitOrder", new { OrderId = 999, Amount = -5.0m }, "Example.SubmitOrderConsumer",
            "System.InvalidOperationException", "The order amount must be positive"));

        serviceBus.DeadLetter("payments", CreateFault("Example.ProcessPayment", new { OrderId = 1001 }, "Example.ProcessPaymentConsumer",
            "System.TimeoutException", "The payment gateway did not answer"), "fault", "The payment gateway did not answer");
        serviceBus.DeadLetter("payments", CreateFault("Example.ProcessPayment", new { OrderId = 1002 }, "Example.ProcessPaymentConsumer",
            "System.TimeoutException", "The payment gateway did not answer"), "fault", "The payment gateway did not answer");
        serviceBus.DeadLetter("payments", CreateMessage("Example.RefundPayment", new { OrderId = 1003 }), "dead-letter", "No consumer for the message type");
        serviceBus.DeadLetter("order-events/Subscriptions/audit", CreateFault("Example.OrderSubmitted", new { OrderId = 1003 }, "Example.AuditConsumer",
            "System.IO.IOException", "The audit log is full"), "fault", "The audit log is full");
    }

    /// <summary>
    /// The body is the JSON envelope around the message, with the ids, addresses, type and host the
    /// explorer reads from it.
    /// </summary>
    static ServiceBusMessage CreateMessage(string messageType, object message)
    {
        var messageId = Guid.NewGuid();
        var envelope = new
        {
            messageId,
            conversationId = Guid.NewGuid(),
            sourceAddress = "sb://example.servicebus.windows.net/example",
            destinationAddress = "sb://example.servicebus.windows.net/" + messageType,
            messageType = new[] { messageType },
            sentTime = DateTime.UtcNow,
            headers = new Dictionary<string, object>(),
            host = new { machineName = Environment.MachineName, processName = "Example" },
            message
        };

        return new ServiceBusMessage(JsonSerializer.Serialize(envelope))
        {
            MessageId = messageId.ToString(),
            ContentType = "application/json",
            Subject = messageType[(messageType.LastIndexOf('.') + 1)..]
        };
    }

    /// <summary>
    /// A fault carries the reason and the fault headers that the fault groups are built from.
    /// </summary>
    static ServiceBusMessage CreateFault(string messageType, object message, string consumerType, string exceptionType, string exceptionMessage)
    {
        var fault = CreateMessage(messageType, message);
        fault.ApplicationProperties["MT-Reason"] = "fault";
        fault.ApplicationProperties["MT-Fault-ConsumerType"] = consumerType;
        fault.ApplicationProperties["MT-Fault-MessageType"] = messageType;
        fault.ApplicationProperties["MT-Fault-ExceptionType"] = exceptionType;
        fault.ApplicationProperties["MT-Fault-Message"] = exceptionMessage;

        return fault;
    }
}
