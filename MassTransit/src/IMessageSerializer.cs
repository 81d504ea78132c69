namespace MassTransit;

using System.Net.Mime;


/// <summary>
/// Turns the message of a send context into the body that the transport carries.
/// </summary>
public interface IMessageSerializer
{
    ContentType ContentType { get; }

    MessageBody GetMessageBody(SendContext context);
}
