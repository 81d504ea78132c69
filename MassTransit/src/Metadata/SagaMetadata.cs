namespace MassTransit.Metadata;

using System.Collections.Generic;


/// <summary>
/// Describes a saga by its type name, with the message types it handles keyed by Type.
/// </summary>
public class SagaMetadata
{
    public SagaMetadata(Type sagaType, string sagaTypeName)
    {
        SagaTypeName = sagaTypeName;
    }

    public string SagaTypeName { get; }
    public Dictionary<Type, MessageMetadata> Messages { get; } = new();
}
