/*
 * The send topology is created with this object and has no setter, so it is never replaced.
 */
namespace MassTransit.AzureServiceBusTransport.Configuration;


public class ServiceBusBusTopology
{
    public ServiceBusSendTopology SendTopology { get; } = new();
}
