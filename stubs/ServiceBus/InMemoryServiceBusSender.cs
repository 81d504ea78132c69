// In-memory stand-in for an Azure Service Bus namespace: a sender to a queue.
namespace Stubs.ServiceBus;

using Azure.Messaging.ServiceBus;


public class InMemoryServiceBusSender :
    ServiceBusSender
{
    readonly string _entityPath;
    readonly InMemoryServiceBusNamespace _namespace;

    public InMemoryServiceBusSender(InMemoryServiceBusNamespace @namespace, string entityPath)
    {
        _namespace = @namespace;
        _entityPath = entityPath;
    }

    public override Task SendMessageAsync(ServiceBusMessage message, CancellationToken cancellationToken = default)
    {
        // Topics fail here, while the broker copies the message to its subscriptions.
        _namespace.Send(_entityPath, message);

        return Task.CompletedTask;
    }

    public override ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
