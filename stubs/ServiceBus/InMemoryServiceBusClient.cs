// In-memory stand-in for an Azure Service Bus namespace: the client, opening receivers and senders on
// the in-memory namespace.
namespace Stubs.ServiceBus;

using Azure.Messaging.ServiceBus;


public class InMemoryServiceBusClient :
    ServiceBusClient
{
    readonly InMemoryServiceBusNamespace _namespace;

    public InMemoryServiceBusClient(InMemoryServiceBusNamespace @namespace)
    {
        _namespace = @namespace;
    }

    /// <summary>
    /// The name is not checked here, while the SDK client rejects a null or empty one with an
    /// ArgumentException.
    /// </summary>
    public override ServiceBusReceiver CreateReceiver(string queueName, ServiceBusReceiverOptions options)
    {
        return new InMemoryServiceBusReceiver(_namespace, queueName, options);
    }

    public override ServiceBusReceiver CreateReceiver(string topicName, string subscriptionName, ServiceBusReceiverOptions options)
    {
        return new InMemoryServiceBusReceiver(_namespace, $"{topicName}/Subscriptions/{subscriptionName}", options);
    }

    public override ServiceBusSender CreateSender(string queueOrTopicName)
    {
        return new InMemoryServiceBusSender(_namespace, queueOrTopicName);
    }
}
