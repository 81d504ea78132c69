/*
 * Holds the metadata of the one message type a handler receives.
 */
namespace MassTransit.Metadata;


public class HandlerMetadata
{
    public HandlerMetadata(MessageMetadata message)
    {
        Message = message;
    }

    public MessageMetadata Message { get; }
}
