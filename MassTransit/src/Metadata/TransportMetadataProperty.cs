namespace MassTransit.Metadata;


/// <summary>
/// One transport setting of a queue or subscription, with the kind of value it holds and the group it
/// is shown in.
/// </summary>
public class TransportMetadataProperty
{
    public string Key { get; init; }
    public object? Value { get; init; }
    public string ValueType { get; init; }
    public string Category { get; init; }
    public bool TransportSpecific { get; init; }

    public static TransportMetadataProperty Create(string key, object? value, string valueType, string category, bool transportSpecific)
    {
        return new TransportMetadataProperty
        {
            Key = key,
            Value = value,
            ValueType = valueType,
            Category = category,
            TransportSpecific = transportSpecific
        };
    }
}
