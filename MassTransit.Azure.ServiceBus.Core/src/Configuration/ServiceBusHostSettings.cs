namespace MassTransit.AzureServiceBusTransport.Configuration;


public class ServiceBusHostSettings
{
    public ServiceBusHostSettings(Uri serviceUri)
    {
        ServiceUri = serviceUri;
    }

    /// <summary>
    /// The address of the namespace, such as sb://my-namespace.servicebus.windows.net/
    /// </summary>
    public Uri ServiceUri { get; }
}
