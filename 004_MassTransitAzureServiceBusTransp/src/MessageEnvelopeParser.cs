namespace MassTransit.AzureServiceBusTransport;


public static class MessageEnvelopeParser
{
    public static bool TryParse(string? contentType, string? body, out MessageEnvelope envelope)
    {
        throw new NotImplementedException();
    }
}
