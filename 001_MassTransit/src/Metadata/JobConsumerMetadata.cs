namespace MassTransit.Metadata;

using System.Collections.Generic;


public class JobConsumerMetadata
{
    public JobConsumerMetadata(Type jobConsumerType, string consumerTypeName)
    {
        JobConsumerType = jobConsumerType;
        ConsumerTypeName = consumerTypeName;
    }

    public Type JobConsumerType { get; }
    public string ConsumerTypeName { get; }
    public Dictionary<Type, MessageMetadata> Messages { get; } = new();
}
