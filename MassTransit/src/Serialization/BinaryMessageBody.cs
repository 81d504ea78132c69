/*
 * Wraps a byte array as a message body; a null array reads back as an empty one.
 */
namespace MassTransit.Serialization;


public class BinaryMessageBody :
    MessageBody
{
    readonly byte[]? _bytes;

    public BinaryMessageBody(byte[]? bytes)
    {
        _bytes = bytes;
    }

    public byte[] GetBytes()
    {
        return _bytes ?? [];
    }
}
