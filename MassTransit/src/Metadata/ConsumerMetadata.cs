/*
 * Holds a consumer's type name and a dictionary from message type to metadata, which starts empty.
 */
namespace MassTransit.Metadata;

using System.Collections.Generic;


public class ConsumerMetadata
{
    public ConsumerMetadata(Type consumerType, string consumerTypeName)
    {
        ConsumerTypeName = consumerTypeName;
    }

    public string ConsumerTypeName { get; }
    public Dictionary<Type, MessageMetadata> Messages { get; } = new();
}
