/*
 * Describes a job consumer by its type name, with the message types it handles keyed by Type.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


public class JobConsumerMetadata
{
    public JobConsumerMetadata(Type jobConsumerType, string consumerTypeName)
    {
        ConsumerTypeName = consumerTypeName;
    }

    public string ConsumerTypeName { get; }
    public Dictionary<Type, MessageMetadata> Messages { get; } = new();
}
