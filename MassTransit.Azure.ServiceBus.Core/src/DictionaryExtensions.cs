namespace MassTransit.AzureServiceBusTransport;


public static class DictionaryExtensions
{
    /// <summary>
    /// Both dictionaries in one, keys compared ignoring case; where both hold a key, the left value wins.
    /// </summary>
    public static IReadOnlyDictionary<string, object> MergeLeft(this IDictionary<string, object> left, IReadOnlyDictionary<string, object> right)
    {
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in right)
            merged[pair.Key] = pair.Value;

        foreach (var pair in left)
            merged[pair.Key] = pair.Value;

        return merged;
    }
}
