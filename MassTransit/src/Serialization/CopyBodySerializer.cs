namespace MassTransit.Serialization;

using System.Net.Mime;


/// <summary>
/// Sends a body that is already serialized, as it is.
/// </summary>
public class CopyBodySerializer :
    IMessageSerializer
{
    readonly MessageBody _body;

    public CopyBodySerializer(ContentType contentType, MessageBody body)
    {
        ContentType = contentType;
        _body = body;
    }

    public ContentType ContentType { get; }

    public MessageBody GetMessageBody(SendContext context)
    {
        return _body;
    }
}
