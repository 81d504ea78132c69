/*
 * Flattens message metadata into three strings for the dashboard: the metadata's own type name,
 * plus the namespace and the simple assembly name taken from its CLR Type.
 */
using MassTransit.Metadata;

namespace MassTransit.AspNetCore.Models;

public record MessageTypeModel
{
    public MessageTypeModel(MessageMetadata metadata)
    {
        TypeName = metadata.TypeName;
        Namespace = metadata.Type.Namespace;
        Assembly = metadata.Type.Assembly.GetName().Name;
    }

    public string TypeName
    {
        get;
        init;
    }

    public string Namespace
    {
        get;
        init;
    }

    public string Assembly
    {
        get;
        init;
    }
}
