namespace MassTransit;


/// <summary>
/// The serialized body of a message.
/// </summary>
public interface MessageBody
{
    byte[] GetBytes();
}
