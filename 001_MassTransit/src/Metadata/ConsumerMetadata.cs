namespace MassTransit.Metadata;

using System.Collections.Generic;


public class ConsumerMetadata
{
    public ConsumerMetadata(Type consumerType, string consumerTypeName)
    {
        ConsumerType = consumerType;
        ConsumerTypeName = consumerTypeName;
    }

    public Type ConsumerType { get; }
    public string ConsumerTypeName { get; }
    public Dictionary<Type, MessageMetadata> Messages { get; } = new();
}
