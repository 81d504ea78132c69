namespace MassTransit.AzureServiceBusTransport;


public static class DictionaryExtensions
{
    public static IReadOnlyDictionary<string, object> MergeLeft(this IDictionary<string, object> left, IReadOnlyDictionary<string, object> right)
    {
        throw new NotImplementedException();
    }
}
