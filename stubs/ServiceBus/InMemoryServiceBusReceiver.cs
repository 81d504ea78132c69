// In-memory stand-in for an Azure Service Bus namespace: a receiver over a queue, a subscription or
// their dead-letter subqueue.
namespace Stubs.ServiceBus;

using Azure.Messaging.ServiceBus;


public class InMemoryServiceBusReceiver :
    ServiceBusReceiver
{
    readonly string _entityPath;
    readonly InMemoryServiceBusNamespace _namespace;
    readonly ServiceBusReceiverOptions _options;
    long _nextSequenceNumber;

    public InMemoryServiceBusReceiver(InMemoryServiceBusNamespace @namespace, string entityPath, ServiceBusReceiverOptions? options)
    {
        _namespace = @namespace;
        _entityPath = entityPath;
        _options = options ?? new ServiceBusReceiverOptions();
    }

    /// <summary>
    /// Without a sequence number, peeking goes on after the last message this receiver peeked.
    /// </summary>
    public override Task<IReadOnlyList<ServiceBusReceivedMessage>> PeekMessagesAsync(int maxMessages, long? fromSequenceNumber = null,
        CancellationToken cancellationToken = default)
    {
        var messages = _namespace.Peek(_entityPath, _options.SubQueue, fromSequenceNumber ?? _nextSequenceNumber, maxMessages);
        if (messages.Count > 0)
            _nextSequenceNumber = messages[^1].SequenceNumber + 1;

        return Task.FromResult<IReadOnlyList<ServiceBusReceivedMessage>>(messages);
    }

    /// <summary>
    /// Returns what is there at once, without waiting for messages to arrive.
    /// </summary>
    public override Task<IReadOnlyList<ServiceBusReceivedMessage>> ReceiveMessagesAsync(int maxMessages, TimeSpan? maxWaitTime = null,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<ServiceBusReceivedMessage>>(_namespace.Receive(_entityPath, _options.SubQueue, maxMessages, _options.ReceiveMode));
    }

    public override Task CompleteMessageAsync(ServiceBusReceivedMessage message, CancellationToken cancellationToken = default)
    {
        _namespace.Complete(_entityPath, _options.SubQueue, message.LockToken);

        return Task.CompletedTask;
    }

    public override Task AbandonMessageAsync(ServiceBusReceivedMessage message, IDictionary<string, object>? propertiesToModify = null,
        CancellationToken cancellationToken = default)
    {
        _namespace.Abandon(_entityPath, _options.SubQueue, message.LockToken, propertiesToModify);

        return Task.CompletedTask;
    }

    public override ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
