namespace MassTransit.Metadata;


/// <summary>
/// Pairs a message Type with a type name; both are fixed at construction.
/// </summary>
public class MessageMetadata
{
    public MessageMetadata(Type type, string typeName)
    {
        Type = type;
        TypeName = typeName;
    }

    public Type Type { get; }
    public string TypeName { get; }
}
