namespace MassTransit.Metadata;

using System.Collections.Generic;


public class SagaMetadata
{
    public SagaMetadata(Type sagaType, string sagaTypeName)
    {
        SagaType = sagaType;
        SagaTypeName = sagaTypeName;
    }

    public Type SagaType { get; }
    public string SagaTypeName { get; }
    public Dictionary<Type, MessageMetadata> Messages { get; } = new();
}
