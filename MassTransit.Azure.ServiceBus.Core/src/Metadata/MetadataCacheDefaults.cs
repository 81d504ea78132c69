namespace MassTransit.AzureServiceBusTransport.Metadata;


public static class MetadataCacheDefaults
{
    /// <summary>
    /// How long cached entity metadata is used before it is read from the broker again.
    /// </summary>
    public static TimeSpan MaxAge { get; } = TimeSpan.FromSeconds(30);
}
